/*
 * Fills a fixed row of image slots with requirement icons, tinted by whether each requirement is
 * met. ClearRequirements hides every slot and resets the cursor, then each Add call takes the next
 * free slot. Calls beyond the slot count are ignored.
 */
using UnityEngine;
using UnityEngine.UI;

public class ContractRequirementsView : MonoBehaviour {
	[SerializeField]
	private Image[] m_slots;
	[SerializeField]
	private Sprite m_ratingSprite;
	[SerializeField]
	private Color m_requirementsMet;
	[SerializeField]
	private Color m_requirementsNotMet;

	private int m_currentSlot;

	public void ClearRequirements() {
		for (int i = 0; i < m_slots.Length; i++) {
			m_slots[i].enabled = false;
		}
		m_currentSlot = 0;
	}

	/// <summary>
	/// The rating value itself is not displayed, and every rating requirement uses the same sprite.
	/// </summary>
	public void AddRatingRequirements(float ratingBlocker, bool resolved) {
		if (m_currentSlot < m_slots.Length) {
			m_slots[m_currentSlot].sprite = m_ratingSprite;
			m_slots[m_currentSlot].enabled = true;
			m_slots[m_currentSlot].color = resolved ? m_requirementsMet : m_requirementsNotMet;
			m_currentSlot += 1;
		}
	}

	public void AddServiceRequirements(Sprite serviceIcon, bool resolved) {
		if (m_currentSlot < m_slots.Length) {
			m_slots[m_currentSlot].sprite = serviceIcon;
			m_slots[m_currentSlot].enabled = true;
			m_slots[m_currentSlot].color = resolved ? m_requirementsMet : m_requirementsNotMet;
			m_currentSlot += 1;
		}
	}
}
