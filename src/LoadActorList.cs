/*
 * Generic timed animation record for a unit, holding its delay, duration and completion callback,
 * plus a factory interface that creates give and take animations; subclasses override playback and
 * progress.
 */
using System;

public class LoadActorList<T>
{
    public class Anim
    {
        public T unit;
        public float time;
        public float duration;
        public Action<T> callback;

        public Anim(T unit, float delay, float duration, Action<T> callback)
        {
            this.unit = unit;
            this.duration = duration;
            this.callback = callback;

            // Time starts at minus the delay. With delay 0.5 and duration 2, progress stays
            // negative for the first 0.5 seconds of Update calls, and isFinished turns true after
            // 2.5 seconds in total.
            this.time = -delay;
        }

        public void Update(float dt)
        {
            time += dt;
        }

        public virtual float progress => time / duration;

        public virtual bool isFinished()
        {
            return time >= duration;
        }
        public virtual void SetScale(float scale) { }
        public virtual void Stop() { }
        public virtual void Play() { }
    }

    public interface IDelegate
    {
        Anim CreateGiveAnim(T t, float delay, Action<T> complete);
        Anim CreateTakeAnim(T t, float delay, Action<T> complete);
    }
}
