/*
 * Holds one icon-and-label slot; Setup writes the sprite and string into whichever of the image,
 * text and tooltip title are assigned, and skips the null ones.
 */
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.UI;

public class AirplaneTypeWidgetItem : MonoBehaviour
{
	public void Setup(Sprite sprite, string stringValue)
	{
		if (this.image != null)
		{
			this.image.sprite = sprite;
		}
		if (this.text != null)
		{
			this.text.text = stringValue;
		}
		if (this.m_description != null)
		{
			this.m_description.title = stringValue;
		}
	}

	public UnityEngine.UI.Image image;

	public TMP_Text text;

	public UI.ToolTipDescription m_description;
}
