/*
 * Shows which airplane types and sizes a set of supported types covers. It switches on one UI item
 * per type bit and one per size value, and gives each item a sprite and a label. Every public
 * entry point ends in the three-argument ShowRequested. The ShowSupported overloads pass None with
 * ignoreRequest true, so only supported entries appear. With a request, a requested type that no
 * supported type covers is still shown, but with the invalid sprite set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Settings;
using UnityEngine;

public class AirplaneTypeWidget : MonoBehaviour
{
	public void ShowRequested(List<AirplaneSettings.AirplaneType> supportedTypes, AirplaneSettings.AirplaneType requestedType)
	{
		this.ShowRequested(supportedTypes, requestedType, false);
	}

	public void ShowSupported(AirplaneSettings.AirplaneType supportedType)
	{
		this.ShowRequested(new List<AirplaneSettings.AirplaneType>
		{
			supportedType
		}, AirplaneSettings.AirplaneType.None, true);
	}

	public void ShowSupported(List<AirplaneSettings.AirplaneType> supportedTypes)
	{
		this.ShowRequested(supportedTypes, AirplaneSettings.AirplaneType.None, true);
	}

	public void ShowRequested(List<AirplaneSettings.AirplaneType> supportedTypes, AirplaneSettings.AirplaneType requestedType, bool ignoreRequest)
	{
		// Type items are matched to bits by index: item i checks Prop shifted left by i. Item 0 is
		// Prop itself, item 2 is Prop << 2, and so on. The order of m_airplaneTypeItems must
		// follow that bit order.
		int firstTypeBit = (int)AirplaneSettings.AirplaneT.Prop;
		for (int i = 0; i < this.m_airplaneTypeItems.Length; i++)
		{
			AirplaneSettings.AirplaneT supportedType = (AirplaneSettings.AirplaneT)(firstTypeBit << i);
			// A type bit counts as supported when any supported type shares it. An empty list
			// hides every type item except a requested, unsupported one.
			if (supportedTypes.Any((AirplaneSettings.AirplaneType x) => ((int)x & (int)supportedType) != 0))
			{
				this.m_airplaneTypeItems[i].gameObject.SetActive(true);
				this.m_airplaneTypeItems[i].Setup(this.m_airplaneTypeSprites.GetSpriteForEnumValue((int)supportedType), supportedType.GetUIString());
			}
			else if (!ignoreRequest && requestedType.GetAirplaneType() == supportedType)
			{
				this.m_airplaneTypeItems[i].gameObject.SetActive(true);
				this.m_airplaneTypeItems[i].Setup(this.m_airplaneInvalidTypeSprites.GetSpriteForEnumValue((int)supportedType), supportedType.GetUIString());
			}
			else
			{
				this.m_airplaneTypeItems[i].gameObject.SetActive(false);
			}
		}
		// sizeIndex counts only the non-MaskAll values, in Enum.GetValues order, so size item 0
		// matches the first real size. A size whose index exceeds the item array is skipped but
		// still counted.
		int sizeIndex = 0;
		foreach (object obj in Enum.GetValues(typeof(AirplaneSettings.AirplaneSize)))
		{
			AirplaneSettings.AirplaneSize airplaneSize = (AirplaneSettings.AirplaneSize)obj;
			// Unlike the type items, an unsupported size is hidden even when it was requested.
			if (airplaneSize != AirplaneSettings.AirplaneSize.MaskAll)
			{
				bool isSupported = false;
				foreach (AirplaneSettings.AirplaneType airplaneType in supportedTypes)
				{
					if (((int)airplaneType & (int)airplaneSize) != 0)
					{
						isSupported = true;
						break;
					}
				}
				if (this.m_airplaneSizeItems.Length > sizeIndex)
				{
					this.m_airplaneSizeItems[sizeIndex].gameObject.SetActive(isSupported);
					if (isSupported)
					{
						if (ignoreRequest)
						{
							this.m_airplaneSizeItems[sizeIndex].image.sprite = this.m_airplaneSizeSprites.GetSpriteForEnumValue((int)airplaneSize);
						}
						else
						{
							// In request mode every shown size uses the valid sprites only if the
							// requested type equals one of the supported types exactly. Otherwise
							// all shown sizes get the invalid sprites.
							EnumFlagsSpriteListObject enumFlagsSpriteListObject = supportedTypes.Any((AirplaneSettings.AirplaneType x) => x == requestedType) ? this.m_airplaneSizeSprites : this.m_airplaneInvalidSizeSprites;
							this.m_airplaneSizeItems[sizeIndex].image.sprite = enumFlagsSpriteListObject.GetSpriteForEnumValue((int)airplaneSize);
						}
						// The size label is written straight to the text, so the item's tooltip
						// title is not updated the way Setup would update it.
						this.m_airplaneSizeItems[sizeIndex].text.text = airplaneSize.GetUIString();
					}
				}
				sizeIndex++;
			}
		}
	}

	/// <summary>
	/// One item per airplane type bit, in the shifted-bit order used above.
	/// </summary>
	[SerializeField]
	private AirplaneTypeWidgetItem[] m_airplaneTypeItems;

	[SerializeField]
	private AirplaneTypeWidgetItem[] m_airplaneSizeItems;

	[SerializeField]
	private EnumFlagsSpriteListObject m_airplaneTypeSprites;

	/// <summary>
	/// Used for a requested type that no supported type covers.
	/// </summary>
	[SerializeField]
	private EnumFlagsSpriteListObject m_airplaneInvalidTypeSprites;

	[SerializeField]
	private EnumFlagsSpriteListObject m_airplaneSizeSprites;

	/// <summary>
	/// Used for the shown sizes when the requested type isn't in the supported list.
	/// </summary>
	[SerializeField]
	private EnumFlagsSpriteListObject m_airplaneInvalidSizeSprites;
}
