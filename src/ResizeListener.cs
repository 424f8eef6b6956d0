/*
 * Passes the RectTransform's sizeDelta to onSizeChanged from Update, at most once per frame, after
 * its dimensions change or it is enabled.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class ResizeListener : UIBehaviour
{
    RectTransform rectTransform;

    private bool m_needUpdate;

    public Action<Vector2> onSizeChanged;
    
	protected override void Awake () {
		base.Awake ();
        rectTransform = transform as RectTransform;
	}

    private void Update()
    {
        if (m_needUpdate && onSizeChanged != null)
        {
            onSizeChanged(rectTransform.sizeDelta);
        }

        // The flag is cleared even when there is no subscriber, so a change that happens before
        // anyone subscribes is not replayed later.
        m_needUpdate = false;
    }

    protected override void OnRectTransformDimensionsChange()
    {
		m_needUpdate = true;
	}

    protected override void OnEnable()
    {
        // Flags an update so that subscribers get the current size in the first Update after the
        // component is enabled.
        m_needUpdate = true;
    }
}
