/*
 * Drives the scale factor of a root Canvas from the screen size every frame, in edit mode as well
 * as play mode. Handle matches one axis. It uses width in simple mode or when the aspect ratio is
 * below m_maxRatio, and height otherwise. SetScaleFactor writes the result and touches the Canvas
 * only when the value changes. ChangeMode keeps the sub-canvas and the covers in step with
 * simpleMode.
 */
namespace UI
{
    using System;
    using UnityEngine;
    using UnityEngine.EventSystems;

    [RequireComponent(typeof(Canvas))]
    [ExecuteInEditMode]
    public sealed class CustomCanvasScaler : UIBehaviour
    {
        /// <summary>
        /// 子画布
        /// </summary>
        [SerializeField]
        private RectTransform m_subCanvas = null;

        /// <summary>
        /// 黑边层
        /// </summary>
        [SerializeField]
        private RectTransform[] m_covers = null;

        [Tooltip("If checked will behave as a regular match width")]
        [SerializeField]
        public bool simpleMode = false;

        /// <summary>
        /// 缩放基数
        /// </summary>
        private const float kLogBase = 2;

        /// <summary>
        /// Canvas实例
        /// </summary>
        private Canvas m_canvas;

        /// <summary>
        /// 以高度作为基准的长宽比
        /// </summary>
        /// <remarks>
        /// 举例：
        /// 实际分辨率为 960 x 1080 时，长宽比为 0.889
        /// 实际分辨率为 1920 x 1080 时，长宽比为 1.778
        /// </remarks>
        [SerializeField]
        public float m_maxRatio = 1f;

        [Tooltip("The resolution the UI layout is designed for. If the screen resolution is larger, the UI will be scaled up, and if it's smaller, the UI will be scaled down. This is done in accordance with the Screen Match Mode.")]
        [SerializeField]
        private Vector2 m_referenceResolution = new Vector2(1920, 1080);

        [NonSerialized]
        public float scaleFactor = 1f;


        [NonSerialized]
        private float referencePixelsPerUnit;

        /// <summary>
        /// Mode last applied by ChangeMode, compared with simpleMode so anchors and covers are
        /// rewritten only when the flag changes or a refresh is forced.
        /// </summary>
        private bool m_currentMode;

        protected override void OnEnable()
        {
            base.OnEnable();

            m_canvas = GetComponent<Canvas>();

            Handle();

            // Forced so covers and anchors are applied on first enable, even when simpleMode is
            // false like the default m_currentMode, or when Handle returned early for a non-root
            // canvas.
            ChangeMode(simpleMode, true);
        }

        public void ChangeMode(bool simpleMode, bool force = false)
        {
            if (force || this.simpleMode != m_currentMode)
            {
                m_currentMode = this.simpleMode;
                foreach (RectTransform rt in m_covers)
                {
                    rt.gameObject.SetActive(!this.simpleMode);
                }

                if (simpleMode)
                {
                    m_subCanvas.anchorMin = new Vector2(0, 0);
                    m_subCanvas.anchorMax = new Vector2(1, 1);
                    m_subCanvas.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, (m_subCanvas.parent as RectTransform).rect.width);

                }
                else
                {
                    m_subCanvas.anchorMin = new Vector2(0.5f, 0);
                    m_subCanvas.anchorMax = new Vector2(0.5f, 1);
                    // Centre anchors hold the sub-canvas at the reference width, for example 1920
                    // units, whatever the screen aspect.
                    m_subCanvas.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, m_referenceResolution.x);
                }
            }
        }

        protected override void OnDisable()
        {
            // Puts the Canvas back to an unscaled factor of 1 when the component is switched off.
            SetScaleFactor(1);
            base.OnDisable();
        }

        private void Update()
        {

            Handle();
        }

        private void Handle()
        {
            if (m_canvas == null || !m_canvas.isRootCanvas)
            {
                return;
            }


            ChangeMode(simpleMode, false);

            Vector2 currentRes = new Vector2(Screen.width, Screen.height);
            // 0 matches width and 1 matches height. With m_maxRatio 1, 960 x 1080 gives 0.889, so
            // width; 1920 x 1080 gives 1.778, so height.
            int currentMode = simpleMode ? 0 : (currentRes.x / currentRes.y) < m_maxRatio ? 0 : 1/*默认以高度作为基准*/;

            float logWidth = Mathf.Log(currentRes.x / m_referenceResolution.x, kLogBase);
            float logHeight = Mathf.Log(currentRes.y / m_referenceResolution.y, kLogBase);
            // A weight of exactly 0 or 1 picks one log, so after Pow the factor is that axis
            // ratio. For 960 x 1080 against 1920 x 1080, log2(0.5) = -1 and 2^-1 = 0.5.
            float logWeightedAverage = Mathf.Lerp(logWidth, logHeight, currentMode);
            float newScaleFactor = Mathf.Pow(kLogBase, logWeightedAverage);
            SetScaleFactor(newScaleFactor);
            SetReferencePixelsPerUnit(referencePixelsPerUnit);
        }

        private void SetScaleFactor(float newScaleFactor)
        {
            // Skipping equal values avoids writing to the Canvas every frame; scaleFactor mirrors
            // the last value written.
            if (newScaleFactor == scaleFactor)
            {
                return;
            }

            m_canvas.scaleFactor = newScaleFactor;
            scaleFactor = newScaleFactor;
        }

        private void SetReferencePixelsPerUnit(float referencePixelsPerUnit)
        {
            if (referencePixelsPerUnit == this.referencePixelsPerUnit)
            {
                return;
            }

            m_canvas.referencePixelsPerUnit = referencePixelsPerUnit;
            this.referencePixelsPerUnit = referencePixelsPerUnit;
        }
    }

}
