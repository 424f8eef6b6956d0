using System.Collections.Generic;
using UnityEngine;

namespace UI
{
    /// <summary>
    /// Tick marks spread evenly across the rect, one per step of a DiscreteSlider.
    /// </summary>
    public class Scale : MonoBehaviour
    {
        [SerializeField] private RectTransform m_markPrefab;

        private readonly List<RectTransform> m_marks = new List<RectTransform>();
        private int m_count;

        public int count
        {
            get { return m_count; }
            set
            {
                m_count = value;
                while (m_marks.Count < m_count)
                {
                    m_marks.Add(Instantiate(m_markPrefab, transform));
                }
                while (m_marks.Count > m_count)
                {
                    Destroy(m_marks[m_marks.Count - 1].gameObject);
                    m_marks.RemoveAt(m_marks.Count - 1);
                }
                // The first and last marks sit on the ends; a single mark sits in the middle.
                for (int i = 0; i < m_count; i++)
                {
                    float x = m_count > 1 ? (float)i / (m_count - 1) : 0.5f;
                    m_marks[i].anchorMin = m_marks[i].anchorMax = new Vector2(x, 0.5f);
                    m_marks[i].anchoredPosition = Vector2.zero;
                }
            }
        }
    }
}
