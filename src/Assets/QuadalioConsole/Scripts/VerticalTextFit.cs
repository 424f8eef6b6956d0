/*
 * Sets a UI Text's font size from the height of its own RectTransform and redoes it on enable, on
 * reparenting and on every resize, in the editor as well as in play mode.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Assets.QuadalioConsole.Scripts
{
    [ExecuteInEditMode]
    public class VerticalTextFit : UIBehaviour
    {
        [SerializeField] float ratio;

        Text text;
        RectTransform tf;

        /// <summary>
        /// Components are fetched on first use because any of the three hooks may run first; at
        /// height 25 and ratio 0.5 the cast truncates 12.5 to 12.
        /// </summary>
        void UpdateSize()
        {
            if (text == null) text = GetComponent<Text>();
            if (tf == null) tf = GetComponent<RectTransform>();
            text.fontSize = (int)(tf.rect.height * ratio);
        }

        protected override void OnEnable()
        {
            UpdateSize();
        }

        protected override void OnTransformParentChanged()
        {
            UpdateSize();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            UpdateSize();
        }
    }
}
