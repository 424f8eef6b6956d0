/*
 * Shows a tutorial text inside a ScrollRect and can jump to a named entry in it. Setup stores a
 * close callback and looks up a child of the scroll content by name. The next Update scrolls once
 * so that child reaches the top of the viewport, and then clears it. Close hands control back
 * through the stored callback.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TutorialWindowDescription : MonoBehaviour
{
    [SerializeField]
    private TMP_Text m_header;
    [SerializeField]
    private ScrollRect m_scroll;

    private Action m_closeCallback;
    public float pos;

    private RectTransform m_gotoTransform;

    public string title { get { return m_header.text; } }

    public void Setup(Action closeCallback, string gotoLabel)
    {
        m_closeCallback = closeCallback;
        if(!string.IsNullOrEmpty(gotoLabel))
        {
            // Transform.Find matches a direct child by name or a slash path. If nothing is found,
            // an error is logged and no scroll happens.
            m_gotoTransform = m_scroll.content.transform.Find(gotoLabel) as RectTransform;
            if(m_gotoTransform == null)
            {
                Debug.LogError("couldn't find goto label " + gotoLabel);
            }
        }
    }

    private void Update()
    {
        // The target is cleared after one scroll, so the user can scroll freely afterwards.
        if(m_gotoTransform != null)
        {
            ScrollVerticalTo(m_scroll, m_gotoTransform);
            m_gotoTransform = null;
        }
    }

    void ScrollVerticalTo(ScrollRect m_scroll, RectTransform gotoTransform, float alignment = 1)
    {
        float totalHeight = m_scroll.content.rect.height;
        // This is the distance from the top of the content to the target's top edge. Example:
        // anchored y -350, pivot 0.5 and height 100 give 350 - 50 = 300.
        float goToPosition = -gotoTransform.anchoredPosition.y - (1 - gotoTransform.pivot.y) * gotoTransform.rect.height;
        // The range that can be scrolled is content height minus viewport height. With 1000 and
        // 400, a target at 300 gives 0.5.
        float fromTop = goToPosition / (totalHeight - m_scroll.viewport.rect.height);
        // A normalized position of 1 is the top, so the fraction is inverted. Targets near the end
        // clamp to 0, the bottom.
        float adjusted = Mathf.Clamp01(1f - fromTop);
        m_scroll.verticalNormalizedPosition =  adjusted;

        Vector2 local = gotoTransform.localPosition;
        float rectY = gotoTransform.rect.y;

        Debug.Log(string.Format("scroll to {0,10} : normalized{1,10} adjusted {2,10} local {3} yrect {4}", goToPosition, fromTop, adjusted, local, rectY));
    }

    /// <summary>
    /// This sets the content's y to its own height plus the target's anchored y, keeping x.
    /// </summary>
    void ScrollTo(ScrollRect m_scroll, RectTransform gotoTransform)
    {
        var pos = m_scroll.content.anchoredPosition;
        pos.y = m_scroll.content.rect.height + gotoTransform.anchoredPosition.y;
        m_scroll.content.anchoredPosition = pos;
    }

    public void Close()
    {
        // Setup must have run first, because the callback is invoked without a null check.
        m_closeCallback();
    }
}
