/*
 * A contract-type tab button that switches its background, text colour and icon between selected
 * and default looks. It shows a lock icon and hint while not interactable. The icon sprite is
 * looked up by the contract type's enum name.
 */
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.UI;

namespace SuppliesManagement
{
    public class ContractTypeButton : MonoBehaviour
	{
		public ContractType m_contractType;
		[SerializeField] private TMP_Text m_text;

		[SerializeField] public Image m_lockIcon;
		[SerializeField] public Image m_contractTypeIcon;

		[SerializeField] private Sprite m_selectedBackground;
		[SerializeField] private Color m_selectedTextColor;

		[SerializeField] private SpriteListObject m_contractTypeIcons;
		[SerializeField] private SpriteListObject m_selectedContractTypeIcons;

		[SerializeField] private ToolTipDescription m_hintDescription;

		/// <summary>
		/// Write-only; sets both the tooltip title and its default title to the same text.
		/// </summary>
		public string hintDescription
		{
			set
			{
				m_hintDescription.title = value;
				m_hintDescription.defaultTitle = value;
			}
		}

		[HideInInspector] public Button button;
		private Sprite m_defaultBackground;
		private Color m_defaultTextColor;

		/// <summary>
		/// Caches the initial sprite and colour so Deselect can restore them; requires a Button on
		/// the same GameObject.
		/// </summary>
		private void Awake()
		{
			button = GetComponent<Button>();
			m_defaultBackground = button.image.sprite;
			m_defaultTextColor = m_text.color;
		}

		public void Select()
		{
			button.image.sprite = m_selectedBackground;
			m_text.color = m_selectedTextColor;
			// Icon lists are keyed by the enum name, so each ContractType needs a sprite with a
			// matching name in both lists.
			m_contractTypeIcon.sprite = m_selectedContractTypeIcons.GetSpriteForName(m_contractType.ToString());
		}

		public void Deselect()
		{
			button.image.sprite = m_defaultBackground;
			m_text.color = m_defaultTextColor;
			m_contractTypeIcon.sprite = m_contractTypeIcons.GetSpriteForName(m_contractType.ToString());
		}

		public void SetInteractable(bool interactable)
		{
			button.interactable = interactable;
			// The lock icon is shown exactly when the button is not interactable.
			m_lockIcon.gameObject.SetActive(!interactable);
		}

		public bool IsInteractable()
		{
			return button.interactable;
		}
	}
}
