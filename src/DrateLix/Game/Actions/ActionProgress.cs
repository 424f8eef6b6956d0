/*
 * Moves a value from startValue to endValue over a duration in seconds of game time, and lets an
 * optional controller limit each frame's step. The rate per second is (end - start) / duration, or
 * the whole range when the duration is not positive. Each update offers a delta to the controller
 * through TryToProvideProgress and applies what it accepts. It then reports the applied delta
 * through ProgressActionEvent and calls Done once the end is reached or the controller reports
 * done.
 */
using System;
using DrateLix.Core;
using DrateLix.Time;

namespace DrateLix.Game.Actions
{
    public class ActionProgress : Action
    {
        /// <summary>
        /// TryToProvideProgress returns how much of the offered delta it accepts and may end the
        /// action; ProgressActionEvent receives each applied delta.
        /// </summary>
        public interface IController
        {
            float TryToProvideProgress(float current, float progress, out bool done);
            void ProgressActionEvent(Action action, float currentValue, float deltaValue);
        }

        #region Entity

        [Serializable]
        public class ActionProgressEntity : ActionEntity
        {
            public float startValue;
            public float endValue;
            public float duration;
            public float currentValue;
            /// <summary>
            /// When set, deltas are differences of the integer parts of the value.
            /// </summary>
            public bool  roundNumbers;

            public ActionProgressEntity(float startValue, float endValue, float duration, bool roundNumbers = false)
            {
                this.startValue = startValue;
                this.endValue = endValue;
                this.duration = duration;
                this.currentValue = 0.0f;
                this.roundNumbers = roundNumbers;
            }
        }

        #endregion

        #region Properties

        private ActionProgressEntity           m_entity => GetEntity<ActionProgressEntity>();
        public  float                          endValue => m_entity.endValue;
        public  IController                    controlProgressAction { get => m_controlProgressAction; set => m_controlProgressAction = value; }
        private IController                    m_controlProgressAction;
        private float                          m_step;

        #endregion

        #region Setup

        public ActionProgress(IController target, ActionProgressEntity entity) : base(entity)
        {
            m_controlProgressAction = target;

            // Example: 0 to 100 over 20 s gives 5 per second. A duration of zero or less leaves
            // 100 as the rate per second.
            m_step = m_entity.endValue - m_entity.startValue;
            if (m_entity.duration > 0.0f)
                m_step /= m_entity.duration;
        }

        public static ActionProgress Create(IController target, ActionProgressEntity entity)
        {
            return new ActionProgress(target, entity);
        }

        public static ActionProgress Create(IController target, float startValue, float endValue, float durationInSecs, bool roundNumbers = false)
        {
            return Create(target, new ActionProgressEntity(startValue, endValue, durationInSecs, roundNumbers));
        }

        public override void Run()
        {
            // Only a fresh run starts at startValue; a resumed InProgress entity keeps its saved
            // value.
            if (entity.state != State.InProgress)
            {
                m_entity.currentValue = m_entity.startValue;
            }

            base.Run();
        }

        #endregion

        public override void Update()
        {
            base.Update();

            if (entity.state == State.InProgress)
            {
                UpdateProgress();
            }
        }

        protected void UpdateProgress()
        {
            float deltaTime = TimeManager.deltaTime;
            // A paused clock moves nothing and reports nothing.
            if (deltaTime == 0.0f)
                return;

            float progress = m_step * deltaTime;
            float temp = m_entity.currentValue + progress;

            // Rounding example: from 2.8 to 3.1 the delta is 3 - 2 = 1. From 2.1 to 2.6 it is 0,
            // so no event fires, but the value still advances.
            float rest = m_entity.roundNumbers
                ? (int) temp - (int) m_entity.currentValue
                : progress;

            bool done = false;
            if (m_controlProgressAction != null)
            {
                float restDone = m_controlProgressAction.TryToProvideProgress(m_entity.currentValue, rest, out done);
                // For forward progress, a controller that accepts less caps the new value. For
                // backward progress, the value still moves by the full step while the reported
                // delta becomes restDone.
                if (rest > 0.0f)
                {
                    if (restDone < rest)
                    {
                        temp = m_entity.currentValue + restDone;
                    }
                }

                rest = restDone;
            }

            // The direction comes from the sign of progress. On reaching or passing endValue, the
            // value clamps and the reported delta becomes the remainder, e.g. current 98 and end
            // 100 give 2.
            if (done
                || ((progress >= 0.0f && temp >= m_entity.endValue) || (progress <= 0.0f && m_entity.endValue >= temp)))
            {
                rest = m_entity.endValue - (m_entity.roundNumbers ? (int) m_entity.currentValue : m_entity.currentValue);
                m_entity.currentValue = m_entity.endValue;
                done = true;
            }
            else
            {
                m_entity.currentValue = temp;
            }

            if (Math.Abs(rest) > 0.0f)
                m_controlProgressAction?.ProgressActionEvent(this, m_entity.currentValue, rest);

            if (done)
                Done();
        }

        /// <summary>
        /// The controller is cleared before stopping, so no further events reach it.
        /// </summary>
        public override void Stop(bool quiet)
        {
            m_controlProgressAction = null;
            base.Stop(quiet);
        }
    }
}
