/*
 * Checkpoint action for a point that meets a passenger need. After the base verification finishes,
 * a checkpoint that is a satisfying point satisfies each of its need types at that point's
 * quality. Its profit, scaled by the coefficient for the passenger's type, is credited to
 * commercial funds and to the passenger's spending. The base handling then runs in every case.
 */
using System;
using DrateLix.Structures;
using DrateLix.Utilities;

namespace DrateLix.Game.Actions
{
    public class ActionSatisfyPassengerNeeds : ActionCheckPoint
    {
        public delegate CheckPoint.CheckPointEntity BestSatisfactionFinder(PassengerNeed.Type type, CheckPoint.CheckPointEntity current);

        public static ActionSatisfyPassengerNeeds Create(IMover mover, ActionSatisfyPassengerNeedsEntity entity, BestSatisfactionFinder bestOptionFinder)
        {
            // Adapts the two-argument finder to the base's one-argument BestOptionFinder by
            // binding the entity's needType to each call.
            return new ActionSatisfyPassengerNeeds(mover, entity, (CheckPoint.CheckPointEntity current) => bestOptionFinder(entity.needType, current));
        }
        
        private ActionSatisfyPassengerNeeds(IMover mover, ActionSatisfyPassengerNeedsEntity entity, BestOptionFinder bestOptionFinder) : base(mover, entity, bestOptionFinder)
        {
        }

        protected override void FinishedPassengerVerification()
        {
            if (this.m_checkPoint is ISatisfyingPoint satisfyingPoint)
            {
                Passenger passenger = this.m_mover as Passenger;
                PassengersManager passengersManager =
                    DependencyResolver.Get<PassengersManager>();
                FinanceManager financeManager = DependencyResolver.Get<FinanceManager>();

                foreach (PassengerNeed.Type needType in satisfyingPoint.satisfactionTypes)
                {
                    float satisfactionQuality = satisfyingPoint.GetSatisfactionQuality(needType);
                    passenger.entity.NeedSatisfied(needType, satisfactionQuality);
                }
                
                // Example: a profit of 10 with a coefficient of 1.5 credits 15 to both the funds
                // and the passenger.
                float profit = satisfyingPoint.profit * passengersManager.GetProfitCoefficient(passenger.paxType);
                
                financeManager.AddFunds(profit, FinanceManager.IncomeCategory.Commercial);
                passenger.AddSpentMoney(profit);
            }
            
            

            base.FinishedPassengerVerification();
        }
        

        [Serializable]
        public class ActionSatisfyPassengerNeedsEntity : ActionCheckPointEntity
        {
            public PassengerNeed.Type needType;

            public ActionSatisfyPassengerNeedsEntity(CheckPoint.CheckPointEntity checkPointEntity, PassengerNeed.Type needType) : base(checkPointEntity)
            {
                this.needType = needType;
            }
        }
    }
}
