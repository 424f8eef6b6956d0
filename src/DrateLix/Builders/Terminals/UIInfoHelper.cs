using TMPro;
using UnityEngine;

namespace DrateLix.Builders.Terminals
{
	/// <inheritdoc />
	/// <summary>
	/// Since I'm not sure info helper will be used for other tools I will place UI injection here.
	/// </summary>
	public class UIInfoHelper : MonoBehaviour
	{
		[SerializeField]
		private InfoHelper m_helper;

		[SerializeField]
		private TMP_Text m_floor;

		public void Show(bool show)
		{
			m_helper.Show(show);
		}

		private void Start()
		{
			TerminalBuilderSetup.ActiveFloorHasChangedEvent += FloorHasChangedEvent;
		}

		private void OnDestroy()
		{
			TerminalBuilderSetup.ActiveFloorHasChangedEvent -= FloorHasChangedEvent;
		}

		private void FloorHasChangedEvent(int floor)
		{
			// Floors are zero-based, so floor 0 is shown as "1".
			m_floor.text = (floor + 1).ToString();
		}

		public void NextFloor()
		{
			// The label changes only when ActiveFloorHasChangedEvent fires, not from this call
			// directly.
			TerminalBuilderSetup.floor++;
		}

		public void PreviousFloor()
		{
			TerminalBuilderSetup.floor--;
		}
	}
}
