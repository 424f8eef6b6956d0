using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    /// <summary>
    /// Toggle buttons of one filter category. A button's value is its index in m_buttons or the
    /// value given to AddButton; the all button turns every value on, or off when all are on.
    /// Inactive values are drawn with m_inactiveColor.
    /// </summary>
    public class FilterView : MonoBehaviour
    {
        /// <summary>
        /// Implemented by the owner of the list; cat is the category, val the value pressed.
        /// </summary>
        public interface IDelegate
        {
            void FilterPressed(int cat, int val);
            void FilterReset(int cat);
            void FilterSet(int cat);
            bool GetState(int cat, int val);
        }

        /// <summary>
        /// Integer value of the enum member this view filters by.
        /// </summary>
        [SerializeField] public int field;
        [SerializeField] private List<Button> m_buttons = new List<Button>();
        [SerializeField] private Button m_allButton;
        [SerializeField] private Color m_inactiveColor = Color.gray;

        private readonly Dictionary<int, Button> m_values = new Dictionary<int, Button>();
        private IDelegate m_listener;

        private void Awake()
        {
            for (int i = 0; i < m_buttons.Count; i++)
            {
                AddButton(i, m_buttons[i]);
            }
            m_allButton?.onClick.AddListener(AllPressed);
        }

        public void SetDelegate(IDelegate dlg)
        {
            m_listener = dlg;
            Redraw();
        }

        public void AddButton(int val, Button button)
        {
            m_values[val] = button;
            button.onClick.AddListener(() =>
            {
                m_listener?.FilterPressed(field, val);
                Redraw();
            });
            Redraw();
        }

        private void AllPressed()
        {
            if (m_listener == null)
            {
                return;
            }
            bool allOn = true;
            foreach (var val in m_values.Keys)
            {
                allOn &= m_listener.GetState(field, val);
            }
            if (allOn)
            {
                m_listener.FilterReset(field);
            }
            else
            {
                m_listener.FilterSet(field);
            }
            Redraw();
        }

        private void Redraw()
        {
            if (m_listener == null)
            {
                return;
            }
            foreach (var pair in m_values)
            {
                pair.Value.targetGraphic.color = m_listener.GetState(field, pair.Key) ? Color.white : m_inactiveColor;
            }
        }
    }
}
