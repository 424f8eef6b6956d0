// Stand-in for DOTween (DG.Tweening): Tween, Tweener, Sequence and the Ease/LoopType enums. Tweens
// really interpolate over their duration: DOTween advances every playing tween each frame from the
// engine stand-in's StandInLoop.afterUpdate by Time.deltaTime * timeScale, with delays, loops,
// eases, nested sequences, Goto/Complete/Kill and the OnStart/OnComplete callbacks.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    /// <summary>
    /// Only these eases exist in this stub; DOTween's Ease has many more, such as InQuad, InOutSine
    /// and OutElastic.
    /// </summary>
    public enum Ease { Unset, Linear, OutQuad, InBack, OutBack, OutBounce, Flash }

    /// <summary>
    /// This stub has no LoopType.Incremental, which DOTween also defines.
    /// </summary>
    public enum LoopType { Restart, Yoyo }

    public abstract class Tween
    {
        public float timeScale = 1f;
        internal float m_delay, m_duration, m_pos, m_elapsedDelay, m_overshoot = 1.70158f;
        internal int m_loops = 1, m_done;
        internal LoopType m_loopType;
        internal Ease m_ease;
        internal AnimationCurve m_curve;
        internal bool m_autoKill = true, m_playing = true, m_active = true, m_complete, m_setUp, m_started, m_delayDone;
        internal object m_target;
        internal Sequence m_parent;
        internal TweenCallback m_onComplete, m_onStart;

        internal float fullDuration => m_loops < 0 ? float.PositiveInfinity : m_duration * m_loops;

        public float Delay() { return m_delay; }
        public float Duration(bool includeLoops = true) { return includeLoops ? fullDuration : m_duration; }
        public float Elapsed(bool includeLoops = true) { return includeLoops ? m_done * m_duration + m_pos : m_pos; }
        public bool IsComplete() { return m_complete; }
        public bool IsPlaying() { return m_playing; }

        public float ElapsedPercentage(bool includeLoops = true)
        {
            if (!includeLoops)
                return m_duration > 0 ? m_pos / m_duration : 1f;
            return fullDuration > 0 ? Elapsed() / fullDuration : 1f;
        }

        public void Play()
        {
            if (m_active && !m_complete)
                m_playing = true;
        }

        public void Pause() { m_playing = false; }

        public void Goto(float to, bool andPlay = false)
        {
            if (!m_active)
                return;
            m_playing = andPlay;
            m_delayDone = true;
            m_elapsedDelay = m_delay;
            GotoTime(to, false);
        }

        public void Complete(bool withCallbacks = false)
        {
            if (!m_active || m_loops < 0 || m_complete)
                return;
            m_delayDone = true;
            GotoTime(fullDuration, withCallbacks);
        }

        public void Kill(bool complete = false)
        {
            if (!m_active || m_parent != null)
                return;
            if (complete)
                Complete();
            if (m_active)
                KillNow();
        }

        internal virtual void KillNow()
        {
            m_active = m_playing = false;
            DOTween.s_Tweens.Remove(this);
        }

        internal void Tick(float dt)
        {
            dt *= timeScale;
            if (!m_delayDone)
            {
                m_elapsedDelay += dt;
                if (m_elapsedDelay < m_delay)
                    return;
                dt = m_elapsedDelay - m_delay;
                m_elapsedDelay = m_delay;
                m_delayDone = true;
            }
            GotoTime(Elapsed() + dt, true);
        }

        // Moves to a time counted over all loops (delay excluded).
        internal void GotoTime(float time, bool update)
        {
            int loops;
            float pos;
            if (m_loops >= 0 && (m_duration <= 0 || time >= m_duration * m_loops))
            {
                loops = m_loops;
                pos = m_duration;
            }
            else if (m_duration <= 0)
            {
                loops = 0;
                pos = 0;
            }
            else
            {
                loops = (int)Math.Min(Math.Max(0, Math.Floor(time / m_duration)), int.MaxValue - 1);
                pos = Math.Max(0f, time - loops * m_duration);
            }
            if (!m_setUp)
            {
                m_setUp = true;
                Setup();
            }
            if (update && !m_started)
            {
                m_started = true;
                m_onStart?.Invoke();
                if (!m_active)
                    return;
            }
            int prevLoops = m_done;
            float prevPos = m_pos;
            bool wasComplete = m_complete;
            m_done = loops;
            m_pos = pos;
            m_complete = m_loops >= 0 && m_done >= m_loops;
            Apply(prevLoops, prevPos, update);
            if (!m_active || !m_complete || wasComplete)
                return;
            if (m_parent == null)
                m_playing = false;
            m_onComplete?.Invoke();
            if (m_autoKill && m_parent == null && m_active)
                KillNow();
        }

        // Position within the current loop as it plays: mirrored on the way back of a yoyo loop.
        internal float LoopTime(int done, float pos)
        {
            int index = done > 0 && pos >= m_duration ? done - 1 : done;
            return m_loopType == LoopType.Yoyo && index % 2 == 1 ? m_duration - pos : pos;
        }

        internal float EaseValue(float x)
        {
            if (m_curve != null)
                return m_curve.Evaluate(x);
            switch (m_ease)
            {
                case Ease.OutQuad:
                    return -x * (x - 2f);
                case Ease.InBack:
                    return x * x * ((m_overshoot + 1f) * x - m_overshoot);
                case Ease.OutBack:
                    x -= 1f;
                    return x * x * ((m_overshoot + 1f) * x + m_overshoot) + 1f;
                case Ease.OutBounce:
                    if (x < 1f / 2.75f)
                        return 7.5625f * x * x;
                    if (x < 2f / 2.75f)
                        return 7.5625f * (x -= 1.5f / 2.75f) * x + 0.75f;
                    if (x < 2.5f / 2.75f)
                        return 7.5625f * (x -= 2.25f / 2.75f) * x + 0.9375f;
                    return 7.5625f * (x -= 2.625f / 2.75f) * x + 0.984375f;
                case Ease.Flash:
                    float p = x * (float)Math.Round(m_overshoot);
                    float k = (float)Math.Floor(p);
                    return k % 2 == 0 ? p - k : 1f - (p - k);
                default:
                    return x;
            }
        }

        internal virtual void Setup() { }
        internal abstract void Apply(int prevLoops, float prevPos, bool update);
    }

    public class Tweener : Tween
    {
        internal Func<Action<float>> m_setup;
        Action<float> m_apply;

        internal Tweener(float duration, object target)
        {
            m_duration = duration;
            m_target = target;
            m_ease = Ease.OutQuad;
        }

        internal override void Setup() { m_apply = m_setup(); }

        internal override void Apply(int prevLoops, float prevPos, bool update)
        {
            if (m_target is UnityEngine.Object o && o == null)
                return;
            m_apply(EaseValue(m_duration > 0 ? LoopTime(m_done, m_pos) / m_duration : 1f));
        }
    }

    public sealed class Sequence : Tween
    {
        sealed class Item
        {
            public float start;
            public Tween tween;
            public TweenCallback callback;
        }

        readonly List<Item> m_items = new List<Item>();
        float m_lastStart;

        internal Sequence() { m_ease = Ease.Linear; }

        public Sequence Append(Tween t) { return Insert(m_duration, t); }
        public Sequence Join(Tween t) { return Insert(m_lastStart, t); }
        public Sequence AppendInterval(float interval) { m_duration += interval; return this; }
        public Sequence AppendCallback(TweenCallback callback) { return InsertCallback(m_duration, callback); }

        public Sequence PrependInterval(float interval)
        {
            foreach (var i in m_items)
                i.start += interval;
            m_lastStart += interval;
            m_duration += interval;
            return this;
        }

        public Sequence Insert(float atPosition, Tween t)
        {
            DOTween.s_Tweens.Remove(t);
            t.m_parent = this;
            t.m_playing = false;
            if (t.m_loops < 0)
                t.m_loops = 1;
            Add(new Item { start = atPosition, tween = t });
            m_lastStart = atPosition;
            m_duration = Math.Max(m_duration, atPosition + t.m_delay + t.fullDuration);
            return this;
        }

        public Sequence InsertCallback(float atPosition, TweenCallback callback)
        {
            Add(new Item { start = atPosition, callback = callback });
            m_duration = Math.Max(m_duration, atPosition);
            return this;
        }

        void Add(Item item)
        {
            int i = m_items.Count;
            while (i > 0 && m_items[i - 1].start > item.start)
                i--;
            m_items.Insert(i, item);
        }

        internal override void KillNow()
        {
            base.KillNow();
            foreach (var i in m_items)
                if (i.tween != null)
                    i.tween.m_active = false;
        }

        float Eased(float t) { return m_duration > 0 ? m_duration * EaseValue(t / m_duration) : 0f; }

        internal override void Apply(int prevLoops, float prevPos, bool update)
        {
            float from = Eased(LoopTime(prevLoops, prevPos));
            float to = Eased(LoopTime(m_done, m_pos));
            if (m_done != prevLoops && m_loopType == LoopType.Restart && m_done > prevLoops && !(m_complete && m_done - prevLoops == 1))
            {
                Walk(from, m_duration, update);
                Walk(m_duration, 0f, false);
                from = 0f;
            }
            Walk(from, to, update);
        }

        // Brings every nested tween to the sequence time `to`; callbacks passed going forward fire
        // only in a playing update (not on Goto or a plain Complete), as in DOTween.
        void Walk(float from, float to, bool update)
        {
            if (to >= from)
            {
                for (int n = 0; n < m_items.Count && m_active; n++)
                {
                    var i = m_items[n];
                    if (i.start > to)
                        break;
                    if (i.callback != null)
                    {
                        if (update && (i.start > from || i.start == 0 && from == 0 && (to > 0 || m_duration == 0)))
                            i.callback();
                    }
                    else if (!(i.tween.m_complete && i.start + i.tween.m_delay + i.tween.fullDuration < from))
                        i.tween.GotoTime(Math.Max(0f, to - i.start - i.tween.m_delay), update);
                }
            }
            else
            {
                for (int n = m_items.Count - 1; n >= 0 && m_active; n--)
                {
                    var i = m_items[n];
                    if (i.tween != null && i.tween.m_setUp && i.start < from)
                        i.tween.GotoTime(Math.Max(0f, to - i.start - i.tween.m_delay), false);
                }
            }
        }
    }
}
