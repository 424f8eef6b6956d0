/*
 * Runs a self-service checkpoint that meets passenger needs without a worker. Its profit, rating,
 * satisfaction types and qualities, and service time are all looked up from
 * SatisfactionInfoManager under one preset name. The preset name is written into the save entity
 * for new and saved kiosks and read back from it on load. After either setup, the "Fast" animator
 * flag is set by comparing the service time with the sell and print animation durations read in
 * Awake. Serving builds an ActionCheckPoint, and a passenger's highest need is picked when no
 * action entity is supplied.
 */
using Pathfinding;
using DrateLix.Game.Actions;
using DrateLix.Utilities;
using System.Collections.Generic;
using Time = DrateLix.Time.TimeManager;
using UnityEngine;

using Action = DrateLix.Game.Actions.Action;
using Random = DrateLix.Core.Random;
using System;

namespace DrateLix.Game.Buildings
{
    public sealed class CheckPointAutoKiosk : CheckPointStaff, ISatisfyingPoint, IStoppableObject {
        [System.Serializable]
        public class CheckPointAutoKioskEntity : CheckPointStaffEntity {
            
            public string preset;
            public CheckPointAutoKioskEntity(string prefabName) : base(State.Free, prefabName) { }
        }
        public override string contentLayoutPrefab => "StaffCheckPointInfoPanel";


        /// <summary>
        /// Overwritten in Awake with the global sell and print durations; only their sum is used,
        /// in SetupFastAnimation.
        /// </summary>
        float m_firstAnimationDuration = 1;
        float m_secondAnimationDuration = 3;
		[SerializeField]
		private string m_presetName;
        [SerializeField] private Animator m_serviceAnimator;
        public string presetType => m_presetName;

        public float profit => SatisfactionInfoManager.GetProfit(m_presetName);

        public float rating => SatisfactionInfoManager.GetRating(m_presetName);


		public List<PassengerNeed.Type> satisfactionTypes => SatisfactionInfoManager.SatisfactionTypes(m_presetName);
		public float GetSatisfactionQuality(PassengerNeed.Type type) {
			return SatisfactionInfoManager.GetSatisfactionQuality(m_presetName, type);
		}

		private CheckPointAutoKioskEntity entity => GetEntity<CheckPointAutoKioskEntity>();

		protected override void Awake() {
			base.Awake();
            m_firstAnimationDuration = DependencyResolver.Get<GlobalSettingsManager>(true).satisfactionSellDuration;
            m_secondAnimationDuration = DependencyResolver.Get<GlobalSettingsManager>(true).satisfactionPrintDuration;
            // The service animator replaces the base animator, so the Process, StartProcess and
            // Fast parameters set later in this class go to it.
            if (m_serviceAnimator != null)
            {
                m_animator = m_serviceAnimator;
            }
            else
            {
                Debug.LogError("Service Animator need to be assigned");
            }
        }

        public override Action CreateServeAction(IMover mover, GlobalEntity actionEntity, ActionCheckPoint.BestOptionFinder bestOptionFinder) {
			// With no action entity, the need defaults to information, and for a Passenger it
			// becomes the highest need chosen with the shared Random; the new entity is tied to
			// this kiosk's entity.
			if (actionEntity == null) {
				Debug.LogWarning("we want to know which need we are asking for");
				PassengerNeed.Type need = PassengerNeed.Type.information;
				Passenger pass = mover as Passenger;
				if (pass != null) {
					need = pass.entity.FindHighestNeed(DependencyResolver.Get<Random>(true)).type;
				}
				actionEntity = new ActionSatisfyPassengerNeeds.ActionSatisfyPassengerNeedsEntity(entity, need);
			}
			// An actionEntity of any other type reaches Create as null through the as cast.
			return DrateLix.Game.Actions.ActionCheckPoint.Create(mover, actionEntity as ActionSatisfyPassengerNeeds.ActionSatisfyPassengerNeedsEntity, bestOptionFinder);
        }

		public override void ArrivedForVerification() {
			// animation
			if (m_animator != null) {
				// Process stays true until ServiceStateWasChanged sees a move into
				// CanProvideService and clears it.
				m_animator.SetBool("Process", true);
				m_animator.SetTrigger("StartProcess");
			}
		}

        protected override void ServiceStateWasChanged(ServiceState oldState, ServiceState newState) {
            // animations
            if (oldState != newState && newState == ServiceState.CanProvideService) {
                if (m_animator != null) {
                    m_animator.SetBool("Process", false);
                }
			}
        }

        public override bool HasWorker() {
			return true;
        }

		public override float currentCapacityPerHour {
			get {
				// Capacity is 60 divided by the preset's service time; for example, a service time
				// of 2 gives 30 per hour.
				return 60f / SatisfactionInfoManager.GetServiceTime(m_presetName);
			}
		}

        public override void PrepareToSave()
        {
            // The preset is copied into the entity before the base save runs, so it is stored with
            // the rest of the kiosk.
            entity.preset = m_presetName;
            base.PrepareToSave();
        }
		protected override void SetupAsNew() {
			base.SetupAsNew();
			entity.preset = m_presetName;
			// A new kiosk can serve at once, with no worker to wait for.
			SetServiceState(ServiceState.CanProvideService);

            SetupFastAnimation();
        }
		protected override void SetupFromSave() {
			base.SetupFromSave();
			// The saved preset replaces the serialized field, so every SatisfactionInfoManager
			// lookup uses the loaded preset.
			m_presetName = entity.preset;

            SetupFastAnimation();

        }

        private void SetupFastAnimation()
        {
            // Fast is true when the service time is shorter than the two animations combined; if
            // the settings give 1 and 3, any service time under the internal equivalent of 4 sets
            // it.
            bool fast = serviceTime < Time.TimeManager.ConvertToInternalDuration(m_firstAnimationDuration + m_secondAnimationDuration) ;
            m_animator.SetBool("Fast", fast);
        }

        public override bool Removable()
        {
            return true;
        }
    }
}
