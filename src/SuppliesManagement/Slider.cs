using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SuppliesManagement
{
    /// <summary>
    /// A horizontal slider whose value runs from 0 to 1 and is snapped to step. Pointer presses and
    /// drags move the handle to the pointer; the arrow methods move it by one step. Every path ends
    /// in SetValue, which clamps the value, positions the handle and invokes onValueChanged.
    /// </summary>
    public class Slider : MonoBehaviour, IBeginDragHandler, IEventSystemHandler, IDragHandler, IEndDragHandler, IPointerDownHandler
	{
		[SerializeField] private RectTransform m_background;
		[SerializeField] private RectTransform m_handle;
		public Action<float> onValueChanged;
		public float step;
		private float valueEnd;

		public void SetNewPosition(Vector2 position)
		{
			// Converts the pointer into the background's local space and keeps the handle's
			// current y.
			Vector2 pos = new Vector3(m_background.InverseTransformPoint(position).x, m_handle.localPosition.y);
			// Limits keep the whole handle inside the background: half the background width minus
			// half the handle width on each side.
			var limitLeft = -m_background.rect.size.x / 2f + m_handle.rect.size.x / 2f;
			if (pos.x < limitLeft)
			{
				pos.x = limitLeft;
			}
			var limitRight = m_background.rect.size.x / 2f - m_handle.rect.size.x / 2f;
			if (pos.x > limitRight)
			{
				pos.x = limitRight;
			}
			// Normalises x to 0..1. With pivot 0.5, the left limit gives -0.5 + 0.5 = 0. It then
			// snaps: step 0.125 and raw 0.3 give round(2.4) * 0.125 = 0.25.
			var value = Mathf.Round((pos.x / (m_background.rect.width - m_handle.rect.width) + (1 * m_background.pivot.x)) / step) * step;
			// The scroll sound plays only when the snapped value differs from the last value set.
			if (value != valueEnd)
			{
				SoundManager.mainAudio.PlaySound("Play_Scroll");
			}
			SetValue(value);
		}

		public void SetValue(float value)
		{
			// Clamping makes Right or Left at an end a no-op apart from the callback and the
			// sound.
			value = Mathf.Clamp(value, 0f, 1f);
			m_value = value;
			// The inverse of the mapping in SetNewPosition. With pivot 0.5, value 0 puts the
			// handle at the left limit and value 1 at the right limit.
			var x = value * m_background.rect.width - m_background.rect.width / 2f - m_handle.rect.size.x * (value - m_background.pivot.x);
			m_handle.localPosition = new Vector3(x, m_handle.localPosition.y);
			valueEnd = value;
			// Fires on every call, including code-driven ones and unchanged values, so listeners
			// run whenever the value is set.
			onValueChanged?.Invoke(value);
		}

		public void Right()
		{
            SoundManager.mainAudio.PlaySound("Play_Scroll");
			// Steps from the stored value rather than the handle position, so repeated presses
			// move exactly one step each.
			SetValue(m_value + step);
		}

		public void Left()
		{
            SoundManager.mainAudio.PlaySound("Play_Scroll");
            SetValue(m_value - step);
		}

		public void OnBeginDrag(PointerEventData eventData)
		{
			SetNewPosition(eventData.position);
		}

		public void OnDrag(PointerEventData eventData)
		{
			SetNewPosition(eventData.position);
		}

		public void OnEndDrag(PointerEventData eventData)
		{
			SetNewPosition(eventData.position);
		}

		public void OnPointerDown(PointerEventData eventData)
		{
			SetNewPosition(eventData.position);
		}

		public float value
		{
			get
			{
				return this.m_value;
			}
		}

		private float m_value;
	}
}
