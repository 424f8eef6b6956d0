/*
 * Runs a repeating timer in game time. It waits until a start time, then calls the delegate's
 * IterationFinished a fixed number of times, once per interval seconds, and carries fractional
 * iterations between frames. The status, remaining count and leftover fraction live in the entity,
 * so a saved timer resumes where it left off. Run picks Waiting or Working, and Update advances
 * the timer each frame.
 */
namespace DrateLix.Game.Actions
{
    using System;

    using DrateLix.Time;
    
    public class ActionInterval : Action
    {
        public enum Status
        {
            Unknown = 0,
            Waiting,
            Working,
        }

        [Serializable]
        public class ActionIntervalEntity : ActionEntity
        {
            public Status status;
            
            public DateTime startWorkingTime;
            public float interval;
            public int leftIterations;
            /// <summary>
            /// Fraction of an iteration owed from earlier frames, always in [0,1).
            /// </summary>
            public float reminder;
            
            public ActionIntervalEntity(DateTime startWorkingTime, float interval, int iterations)
            {
                this.startWorkingTime = startWorkingTime;
                this.interval = interval;
                this.leftIterations = iterations;
            }
        }

        private IActionInterval m_dlg;

        private ActionIntervalEntity entity
        {
            get
            {
                return GetEntity<ActionIntervalEntity>();
            }
        }

        public static ActionInterval Create(IActionInterval dlg, ActionIntervalEntity entity)
        {
            return new ActionInterval(dlg, entity);
        }
        
        public ActionInterval(IActionInterval dlg, ActionIntervalEntity entity) : base(entity)
        {
            m_dlg = dlg;
        }
        
        public override void Run()
        {
            base.Run();

            // Only a fresh entity is classified, so a restored Waiting or Working status is kept.
            if (entity.status == Status.Unknown)
            {
                if (entity.startWorkingTime <= TimeManager.Now)
                {
                    entity.status = Status.Working;
                    m_dlg?.DelayFinished(this);
                }
                else
                {
                    entity.status = Status.Waiting;
                }
            }
        }

        public override void Update()
        {
            base.Update();

            // The frame that switches to Working fires no iterations, because the else-if skips
            // them.
            if (entity.status == Status.Waiting && entity.startWorkingTime <= TimeManager.Now)
            {
                entity.status = Status.Working;
                m_dlg?.DelayFinished(this);
            }
            else if (entity.status == Status.Working)
            {
                // Example: deltaTime 0.25, interval 0.1 and reminder 0.3 give 2.8, so 2 iterations
                // run and 0.8 carries over.
                float idealTimeToDo = TimeManager.deltaTime / entity.interval + entity.reminder;

                int timesToDoIt = (int)idealTimeToDo;
                if (timesToDoIt > 0)
                {
                    // Finishing needs strictly fewer remaining iterations than owed. If they are
                    // equal, all run now, and Done comes on the next frame that owes at least one,
                    // which runs zero iterations.
                    bool willFinish = entity.leftIterations < timesToDoIt;

                    int howMuchToDoIt = willFinish ? entity.leftIterations : timesToDoIt;

                    for (int i = 0; i < howMuchToDoIt; i++)
                    {
                        HandleEvent();
                    }

                    if (willFinish)
                    {
                        Done();
                    }
                }

                entity.reminder = idealTimeToDo - timesToDoIt;
            }
        }

        private void HandleEvent()
        {
            m_dlg?.IterationFinished(this);
            // Decremented after the delegate call, so the delegate still sees the count including
            // the current iteration.
            entity.leftIterations--;
        }

        private void CheckIfDone()
        {
            if (entity.leftIterations <= 0)
            {
                Done();
            }
        }
    }
}
