/*
 * Shows one integer count in a text label, such as a station, slot or storage total.
 */
using TMPro;
using UnityEngine;

namespace SuppliesManagement
{
	public class GeneralInfoItem : MonoBehaviour
	{
		[SerializeField] private TMP_Text m_number;

		public void SetNumber(int number)
		{
			m_number.text = number.ToString();
		}
	}
}
