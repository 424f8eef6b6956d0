/*
 * A base carrier that keeps a plain count of loaded units and switches which piece of job
 * equipment is visible. Each job property may have a container object. PrepareToWork turns on only
 * the container for the requested job, hides the others, and records the job in the entity.
 * GetCurrentJobWorker then looks up a component on that recorded job's container. Subclasses such
 * as the fuel truck inherit all of this unchanged.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using DrateLix.Utilities;
using DrateLix.Requests;
using Pathfinding;

namespace DrateLix.Game.Staff
{
    public class AirfieldUniversalCarrier : AirfieldStrategyStaff, ILoadingVehicle, IMover
    {
        [Serializable]
        public class AirfieldUniversalCarrierEntity : AirfieldStrategyStaff.AirfieldStrategyStaffEntity
        {
            public int unitsLoaded = 0;
            public float costMultiplier;
            public JobType currentJob;

            public AirfieldUniversalCarrierEntity(string prefabName, string settingsId) : base(prefabName, settingsId)
            {
            }
        }

        public AirfieldUniversalCarrierEntity entity => GetEntity<AirfieldUniversalCarrierEntity>();

        public LoadActor.Settings plainSettings { get; set; }

        public LoadActor.Settings currentSettings { get; set; }

        /// <summary>
        /// Rounds the configured capacity down, so 7.8 gives 7.
        /// </summary>
        public int capacity => Mathf.FloorToInt(staffSettings.capacity);

        public int holdingUnits => entity.unitsLoaded;

        public List<Transform> doors;

        public Route route;

        /// <summary>
        /// The position comes from the traffic agent rather than from this object's transform.
        /// </summary>
        public Vector3 GetPosition() => trafficAgent.realWorldPosition;

        protected override void Reset()
        {
            base.Reset();
            entity.unitsLoaded = 0;
        }

        /// <summary>
        /// Returns null when the current job has no container, or when the container has no
        /// component of type T. The class constraint is what lets null be returned.
        /// </summary>
        public T GetCurrentJobWorker<T>() where T: class
        {
            if (GetJobProperty(entity.currentJob).container == null)
                return null;

            return GetJobProperty(entity.currentJob).container.GetComponent<T>();
        }
        public void PrepareToLoad()
        {
        }
        public void LoadUnits(int amount)
        {
            entity.unitsLoaded += amount;
        }
        public void FinishLoad()
        {
        }
        public void PrepareToUnload()
        {
        }
        public void UnloadUnit()
        {
            entity.unitsLoaded--;
        }
        public void FinishUnload()
        {
        }

        /// <summary>
        /// Only the first job property matching the type counts. For example, with three jobs and a
        /// match at index 1, only the second container stays active.
        /// </summary>
        public void PrepareToWork(JobType type)
        {
            var index = m_jobsPropertiesList.FindIndex(x => x.GetJobType() == type);

            // If no job matches, an error is logged and the containers are left as they were, but
            // the job is still recorded below.
            if(index<0)
            {
                Debug.LogError("Can't prepare work");
            }
            else
            {
                for (int i = 0; i < m_jobsPropertiesList.Count; i++)
                {
                    var container = m_jobsPropertiesList[i].container;

                    if (container != null)
                    {
                        var b = (i == index);
                        container.gameObject.SetActive(b);
                    }
                }
            }

            entity.currentJob = type;
        }

        public void EndWork()
        {

        }

        /// <summary>
        /// Calling this always throws NotSupportedException.
        /// </summary>
        public Blocker CreateCountBlocker(int x) => throw new System.NotSupportedException();
    }
}
