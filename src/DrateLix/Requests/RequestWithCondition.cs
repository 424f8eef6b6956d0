/*
 * Requests for a numeric amount. The entity tracks the requested value, what is still pending to
 * hand out, and what has been delivered. Executors claim portions with ObtainPartOfPendingAmount
 * and report with AddDeliveredValue, which raises AmountChanged. The request finishes once
 * delivered is within 0.2 of requested, and it counts as available only while some amount remains
 * pending.
 */
using System;
using DrateLix.Structures;
using UnityEngine;

namespace DrateLix.Requests
{
    public abstract class RequestWithCondition : Request
    {
        [Serializable]
        public class RequestWithConditionEntity : RequestEntity
        {
            public float requestedValue;
            public float pendingValueAmount;
            public float deliveredValueAmount;

            public RequestWithConditionEntity(float requestedValue, Interval interval) : base(interval)
            {
                this.requestedValue = requestedValue;
                // The whole amount starts as pending and nothing as delivered.
                this.pendingValueAmount = requestedValue;
            }
        }

        /// <summary>
        /// Hides the base entity property with this subtype so the amount fields are reachable.
        /// </summary>
        public RequestWithConditionEntity entity => GetEntity<RequestWithConditionEntity>();
        
        public Action AmountChanged;
        
        public RequestWithCondition(RequestWithConditionEntity entity) : base(entity)
        {
            
        }

        public virtual float requestedValue
        {
            get { return entity.requestedValue; }
            // Resetting the requested value also resets the pending amount to it. Amounts already
            // claimed are then not subtracted.
            set
            {
                entity.requestedValue = value;
                entity.pendingValueAmount = value;
            }
        }

        public virtual float pendingValueAmount => entity.pendingValueAmount;

        /// <summary>
        /// Caps the claim at what remains. Example: with 5 pending, asking 8 returns 5 and leaves
        /// 0, while asking 3 returns 3 and leaves 2.
        /// </summary>
        public virtual float ObtainPartOfPendingAmount(float amount)
        {
            float pendingValueAmount = entity.pendingValueAmount;
            
            if (pendingValueAmount - amount < 0)
            {
                amount = pendingValueAmount;
            }

            entity.pendingValueAmount -= amount;
            return amount;
        }
        
        public override void RemoveExecutor(IExecutor executor)
        {
            base.RemoveExecutor(executor);
        }

        public void AddDeliveredValue(float value)
        {
            entity.deliveredValueAmount += value;
            AmountChanged?.Invoke();
        }

        public override bool TryToFinishRequest()
        {
            // Tolerance check for float sums. Example: requested 10 and delivered 9.85 differ by
            // 0.15, so it finishes; at 9.7 the difference is 0.3 and it returns false.
            if (Mathf.Abs(entity.deliveredValueAmount - entity.requestedValue) < 0.2f)
            {
                Done();
                return true;
            }

            return false;
        }
        
        public override bool IsAvailable()
        {
            // Once everything pending is claimed, receivers stop picking the request even while
            // deliveries are still due.
            return base.IsAvailable() && entity.pendingValueAmount > 0;
        }
    }
}
