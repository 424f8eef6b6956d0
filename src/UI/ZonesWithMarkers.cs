using System.Collections.Generic;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    /// <summary>
    /// The schedule's time scale. Marks are the minutes (on the 15-minute grid) where a placed
    /// flight starts or ends its stay; each one is an operation of the runway, and no grid cell
    /// may hold more operations than its operational zone's maxOps. Cells with marks show a marker,
    /// full ones in m_fullColor; the flight being dragged shows its two temporary marks, and its
    /// allowed time is drawn as the green zone.
    /// </summary>
    public class ZonesWithMarkers : MonoBehaviour
    {
        [SerializeField] private RectTransform m_marksContainer;
        [SerializeField] private Image m_markPrefab;
        [SerializeField] private Image[] m_temporaryMarks = new Image[2];
        /// <summary>
        /// Two parts, for an allowed time that runs past midnight.
        /// </summary>
        [SerializeField] private RectTransform[] m_greenZones = new RectTransform[2];
        [SerializeField] private Color m_markColor = Color.white;
        [SerializeField] private Color m_fullColor = Color.red;

        private readonly Dictionary<int, int> m_marks = new Dictionary<int, int>();
        private readonly Dictionary<int, Image> m_markViews = new Dictionary<int, Image>();
        private OperationalManager m_operationalManager;

        public void Setup()
        {
            // Limits may have changed with operational effects.
            m_operationalManager = DependencyResolver.Get<OperationalManager>(true);
            foreach (var minute in m_marks.Keys)
            {
                Redraw(minute);
            }
        }

        public void Clear()
        {
            m_marks.Clear();
            foreach (var view in m_markViews.Values)
            {
                Destroy(view.gameObject);
            }
            m_markViews.Clear();
        }

        public void AddMarks(IEnumerable<int> marks)
        {
            foreach (var minute in marks)
            {
                m_marks.TryGetValue(minute, out int count);
                m_marks[minute] = count + 1;
                Redraw(minute);
            }
        }

        public void RemoveMarks(IEnumerable<int> marks)
        {
            foreach (var minute in marks)
            {
                if (m_marks.TryGetValue(minute, out int count))
                {
                    if (count > 1)
                    {
                        m_marks[minute] = count - 1;
                    }
                    else
                    {
                        m_marks.Remove(minute);
                    }
                }
                Redraw(minute);
            }
        }

        /// <summary>
        /// A flight adds one operation at its start and one at its end (two when both fall in the
        /// same cell); every cell must stay within its zone's limit.
        /// </summary>
        public bool IsContractCanBePlacedInZones(int startTime, int endTime)
        {
            int added = startTime == endTime ? 2 : 1;
            return Count(startTime) + added <= Limit(startTime) && Count(endTime) + added <= Limit(endTime);
        }

        public void ShowTemporaryMarks(int startTime, int endTime)
        {
            int[] minutes = { startTime, endTime };
            for (int i = 0; i < minutes.Length; i++)
            {
                Image mark = m_temporaryMarks[i];
                mark.gameObject.SetActive(true);
                Place(mark.rectTransform, minutes[i]);
                mark.color = Count(minutes[i]) < Limit(minutes[i]) ? m_markColor : m_fullColor;
            }
        }

        public void HideTemporaryMarks()
        {
            foreach (var mark in m_temporaryMarks)
            {
                mark.gameObject.SetActive(false);
            }
        }

        public void ShowGreenZone(int startTime, int endTime)
        {
            bool wraps = endTime < startTime;
            SetZone(m_greenZones[0], startTime, wraps ? Day.MinutesInADay : endTime);
            m_greenZones[1].gameObject.SetActive(wraps);
            if (wraps)
            {
                SetZone(m_greenZones[1], 0, endTime);
            }
        }

        public void HideGreenZone()
        {
            foreach (var zone in m_greenZones)
            {
                zone.gameObject.SetActive(false);
            }
        }

        private int Count(int minute)
        {
            m_marks.TryGetValue(minute, out int count);
            return count;
        }

        private int Limit(int minute)
        {
            var manager = m_operationalManager ?? (m_operationalManager = DependencyResolver.Get<OperationalManager>(true));
            return manager.GetBaseOps(manager.GetTimeZone(minute % Day.MinutesInADay)).maxOps;
        }

        private void Redraw(int minute)
        {
            int count = Count(minute);
            m_markViews.TryGetValue(minute, out Image view);
            if (count == 0)
            {
                if (view != null)
                {
                    Destroy(view.gameObject);
                    m_markViews.Remove(minute);
                }
                return;
            }
            if (view == null)
            {
                view = m_markViews[minute] = Instantiate(m_markPrefab, m_marksContainer);
                Place(view.rectTransform, minute);
            }
            view.color = count < Limit(minute) ? m_markColor : m_fullColor;
        }

        private void Place(RectTransform rect, int minute)
        {
            rect.anchoredPosition = new Vector2(minute * ScheduleWindow.PixelsPerMinute, rect.anchoredPosition.y);
        }

        private void SetZone(RectTransform zone, int startTime, int endTime)
        {
            zone.gameObject.SetActive(true);
            zone.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, startTime * ScheduleWindow.PixelsPerMinute,
                (endTime - startTime) * ScheduleWindow.PixelsPerMinute);
        }
    }
}
