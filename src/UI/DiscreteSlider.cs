/*
 * Wraps a Slider and a Scale so the handle moves between count marks. The ends and the handle are
 * labelled through an optional name delegate, and changes go to an optional result delegate. Show
 * stores the range and delegates, then calls Redraw, which insets the slider so positions min..max
 * line up with their marks on the full scale.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;

namespace UI
{
    public class DiscreteSlider : MonoBehaviour
    {
        [SerializeField] private Slider m_slider;
        [SerializeField] private TMP_Text m_minValue;
        [SerializeField] private TMP_Text m_maxValue;
        [SerializeField] private TMP_Text m_handleValue;
        [SerializeField] private Scale m_scale;

        [SerializeField] private int m_min, m_max, m_count;

		RectTransform rectTransform;


        Func<int,string> m_nameDelegate;
        Action<int> m_resultDelegte;

        public int currentValue => Mathf.RoundToInt(m_slider.value);

        public bool interactable
        {
            get
            {
                return m_slider.interactable;
            }
            set
            {
                m_slider.interactable = value;
            }
        }


        /// <summary>
        /// Covers the whole scale: min 0 and max count - 1, so both offsets in Redraw come out as
        /// 0.
        /// </summary>
        public void Show(int count, int current, Func<int,string> dlg, Action<int> resDlg = null)
        {
            Show(0, count - 1, count, current, dlg, resDlg);
        }

        public void Show(int min, int max, int count, int current, Func<int,string> dlg, Action<int> resDlg)
        {
            rectTransform = this.transform as RectTransform;
            m_nameDelegate = dlg;
            m_resultDelegte = resDlg;
            m_min = min; m_max = max; m_count = count;
            Redraw(current);
        }

        private void Update() 
        {
            if (m_count != m_scale.count)
            {
                m_scale.count = m_count;
            }
        }

        private void Redraw(int current)
        {

            m_slider.minValue = m_min;
            m_slider.maxValue = m_max;

            // Setting the value fires onValueChanged, so the handle label and the result delegate
            // also run here.
            m_slider.value = current;

            
    		var handlebar = m_slider.transform as RectTransform;

            // Width of one step between marks. With width 300, count 4, min 1 and max 2, this
            // gives 100, so offsetMin.x is 100 and offsetMax.x is (2 - 3) * 100 = -100. The slider
            // then spans only marks 1 to 2.
            float singleSize = rectTransform.rect.width / (m_count - 1);

            Vector2 min = handlebar.offsetMin, max = handlebar.offsetMax;

            min.x = m_min * singleSize;
            max.x = (m_max - (m_count - 1)) * singleSize;

            
            handlebar.offsetMin = min;
            handlebar.offsetMax = max;

            m_scale.count = m_count;
            
            m_minValue.text = GetName(0);
            m_maxValue.text = GetName((int)m_slider.maxValue);
            m_handleValue.text = GetName((int)m_slider.value);
        }

        private void Awake() 
        {
            m_slider.onValueChanged.AddListener(OnValueChanged);

            rectTransform = this.transform as RectTransform;

        }

        private void OnValueChanged(float newValue)
        {
            // The (int) cast truncates the float value, while currentValue rounds it.
            m_handleValue.text = GetName((int)newValue);
            m_resultDelegte?.Invoke((int)newValue);
        }

        private string GetName(int i)
        {
            if (m_nameDelegate != null)
            {
                return m_nameDelegate(i);
            }

            return i.ToString();
        }

        internal void Move(int newVal)
        {
            m_slider.value = newVal;
        }
    }
}
