/*
 * A tug tows a chain of dolly trailers and fills them either with loose luggage (bulk) or with
 * luggage inside ULD containers. PrepareToWork attaches two dollies whose type depends on the job.
 * AddLuggage, AddULD and SpawnULD fill the dollies in order, moving entity.currentWorkingDolly
 * forward when the current one cannot take more. UnloadUnit takes out one item per call, and
 * FinishUnload resets the counters. The dollies list is kept in the same order as
 * entity.dolliesEntities, which is saved and rebuilt by SetupFromSave. Each dolly is also
 * registered as a trailer with a TrailersAgentPart, which is added to the tug if it is missing.
 */
using DrateLix.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DrateLix.Structures;
using XNode;
using NaughtyAttributes;
using DrateLix;

namespace DrateLix.Game.Staff
{
    public class AirfieldBaggageTug : AirfieldStrategyStaff, ILoadingVehicle, IMover
    {
        public AirfieldBaggageTugEntity entity => GetEntity<AirfieldBaggageTugEntity>();

        public LoadActor.Settings plainSettings { get; set; }

        public LoadActor.Settings currentSettings { get; set; }

        /// <summary>
        /// Rounds the configured capacity up, so 7.2 gives 8. AttachDollies then splits this value
        /// across the dollies.
        /// </summary>
        public int capacity => Mathf.CeilToInt(m_staffSettings.capacity);

        /// <summary>
        /// The field only anchors an inspector button that calls the parameterless AttachNewDolly,
        /// which adds one bulk dolly.
        /// </summary>
        [UnityEngine.SerializeField, NaughtyAttributes.InspectorButton("AttachNewDolly")]
        private bool m_addNewDolly = false;
        /// <summary>
        /// Index 0 is the dolly hitched to the tug, and each later dolly hangs behind the one
        /// before it.
        /// </summary>
        [HideInInspector] public List<BaggageDolly> dollies = new List<BaggageDolly>();

        /// <summary>
        /// Counts luggage pieces, not containers: AddLuggage adds 1 per item, while AddULD and
        /// SpawnULD add the container's whole load.
        /// </summary>
        public int holdingUnits => entity.luggageCount;
        private TrailersAgentPart m_trailersAgentPart;

        [Serializable]
        public class AirfieldBaggageTugEntity : AirfieldStrategyStaff.AirfieldStrategyStaffEntity
        {
            /// <summary>
            /// Index into dollies of the dolly being filled. It only moves forward, and is set back
            /// to 0 only by Reset and FinishUnload.
            /// </summary>
            public int currentWorkingDolly = 0;
            public int luggageCount = 0;
            public List<BaggageDolly.BaggageDollyEntity> dolliesEntities = new List<BaggageDolly.BaggageDollyEntity>();


            public AirfieldBaggageTugEntity(string prefabName, string settingsId) : base(prefabName, settingsId)
            {
            }
        }



        public Transform dollyConnectionPoint;
        public BaggageDolly dollyPrefab;

        /// <summary>
        /// Clears both counters and destroys every attached dolly along with its trailer
        /// registration.
        /// </summary>
        protected override void Reset()
        {
            base.Reset();
            entity.currentWorkingDolly = 0;
            entity.luggageCount = 0;

            DettachAllDollies();
        }
        protected override void Awake()
        {
            base.Awake();
            m_trailersAgentPart = GetComponent<TrailersAgentPart>();
        }
        /// <summary>
        /// AttachDollies(list) calls AttachDolly directly rather than AttachNewDolly, so the saved
        /// entities are not added to dolliesEntities a second time.
        /// </summary>
        protected override void SetupFromSave()
        {
            AttachDollies(entity.dolliesEntities);
            SetupUnitTransfer();

            base.SetupFromSave();
        }
        protected override void SetupAsNew()
        {
            SetupUnitTransfer();
            base.SetupAsNew();
        }


        /// <summary>
        /// Each dolly writes its own state into the entity that is already held in dolliesEntities.
        /// </summary>
        public override void PrepareToSave()
        {
            base.PrepareToSave();
            for (int i = 0; i < dollies.Count; i++)
            {
                dollies[i].PrepareToSave();
            }
        }

        protected override void PrepareToDestroy()
        {
            DettachAllDollies();
            base.PrepareToDestroy();
        }


        public UnitTransferAnimation unitLoaderWorker;
        private void SetupUnitTransfer()
        {
            unitLoaderWorker.m_settings = m_staffSettings.loadSettings;
        }

        /// <summary>
        /// Requires at least one attached dolly. The type of dollies[0] decides the mode for all of
        /// them, which works because AttachDollies gives every dolly the same type.
        /// </summary>
        public void AddLuggage(TransferableObject transferableObject)
        {
            transferableObject.Show(true);
            if(dollies[0].entity.type == BaggageDolly.Type.ULD)
            {
                // Moves forward by at most one dolly per call.
                if(dollies[entity.currentWorkingDolly].IsFull())
                    entity.currentWorkingDolly++;

                LuggageContainer luggageContainer = null;
                // If the current dolly has no container, a new one is registered for this
                // luggage's flight and handed to unitLoaderWorker.Spawn.
                if (dollies[entity.currentWorkingDolly].uld == null)
                {
                    luggageContainer = DependencyResolver.Get<ContainersManager>(true).CreateAndRegister(new LuggageContainer.LuggageContainerEntity(transferableObject.entity.flightDataId, 20));
                    unitLoaderWorker.Spawn(luggageContainer);
                }
                else
                {
                    luggageContainer = dollies[entity.currentWorkingDolly].uld;
                }

                
                // In ULD mode the luggage goes into the container, and the dolly itself gets no
                // direct AddLuggage call.
                luggageContainer.AddLuggage(transferableObject);
                entity.luggageCount++;
                return;
            }

            // In bulk mode the check uses the item's occupied space rather than a count.
            if (!dollies[entity.currentWorkingDolly].IsEnoughSpaceForLuggage(transferableObject.OccupiedSpace))
                entity.currentWorkingDolly++;
            dollies[entity.currentWorkingDolly].AddLuggage(transferableObject);
            entity.luggageCount++;
        }
        /// <summary>
        /// Works the same as AddULD except for the flag passed to AddUld. A dolly that already
        /// holds a container is skipped, so each dolly carries one container. For example, a
        /// container with load 12 raises luggageCount by 12.
        /// </summary>
        public void SpawnULD(LuggageContainer luggageContainer)
        {
            if (dollies[entity.currentWorkingDolly].uld != null)
            {
                entity.currentWorkingDolly++;
            }
            dollies[entity.currentWorkingDolly].AddUld(luggageContainer, true);
            entity.luggageCount += luggageContainer.entity.load;
        }
        public void AddULD(LuggageContainer luggageContainer)
        {

            if (dollies[entity.currentWorkingDolly].uld != null)
            {
                entity.currentWorkingDolly++;
            }
            dollies[entity.currentWorkingDolly].AddUld(luggageContainer, false);
            entity.luggageCount += luggageContainer.entity.load;
        }

        /// <summary>
        /// Detaches the container from the first dolly that holds it. Neither luggageCount nor
        /// currentWorkingDolly changes.
        /// </summary>
        public void RemoveULD(LuggageContainer luggageContainer)
        {
            foreach(var dolly in dollies)
            {
                if (dolly.uld == luggageContainer) {
                    dolly.RemoveUld(luggageContainer);
                    return;
                }
            }
        }

        public Vector3 GetPosition()
        {
            return GetTransform().position;
        }

        /// <summary>
        /// The generic load hooks do nothing here; loading goes through AddLuggage and the ULD
        /// methods.
        /// </summary>
        public void PrepareToLoad()
        {
        }
        public void LoadUnits(int amount)
        {
        }
        public void FinishLoad()
        {
        }
        public void PrepareToUnload()
        {
        }
        /// <summary>
        /// Scans the dollies front to back and removes one item from the first dolly that still
        /// holds something, then returns. If every dolly is empty, nothing changes.
        /// </summary>
        public void UnloadUnit()
        {
            for (int i = 0; i < dollies.Count; i++)
            {
                var dolly = dollies[i];

                if (dolly.entity.type == BaggageDolly.Type.ULD)
                {
                    if (dolly.uld != null && dolly.uld.entity.load > 0)
                    {
                        // Takes the first item in the container. The item is removed from both the
                        // container and the dolly, then marked as delivered.
                        var luggage = dolly.uld.GetLuggage(0);

                        dolly.uld.RemoveLuggage(luggage);
                        dolly.RemoveLuggage(luggage);
                        luggage.entity.isDelivered = true;

                        // Once the container has no luggage left, unitLoaderWorker.Remove is given
                        // the container.
                        if (dolly.uld.IsEmpty())
                        {
                            unitLoaderWorker.Remove(dolly.uld);
                        }

                        entity.luggageCount--;
                        return;
                    }
                }
                else
                {
                    if (dollies[i].luggages.Count > 0)
                    {
                        var luggage = dollies[i].luggages[0];
                        luggage.entity.isDelivered = true;
                        dollies[i].RemoveLuggage(luggage);
                        entity.luggageCount--;
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Resets the counters whether or not items are still left on the dollies.
        /// </summary>
        public void FinishUnload()
        {
            entity.currentWorkingDolly = 0;
            entity.luggageCount = 0;
        }

        /// <summary>
        /// A TransferULD job gets two ULD dollies; every other job gets two bulk dollies. Dollies
        /// that are already attached are not removed first.
        /// </summary>
        public void PrepareToWork(JobType type)
        {
            if(JobType.IsTheSame(RegularJobs.TransferULD, type))
            {
                AttachDollies(2, BaggageDolly.Type.ULD);
                return;
            }

            AttachDollies(2, BaggageDolly.Type.Bulk);
        }

        public void EndWork()
        {
            DettachAllDollies();
        }
        /// <summary>
        /// Each dolly gets capacity divided by count, rounded up. A capacity of 9 with 2 dollies
        /// gives ceil(4.5) = 5 per dolly.
        /// </summary>
        private void AttachDollies(int count,BaggageDolly.Type type)
        {
            for (int i = 0; i < count; i++)
            {
                var baggageDollyEntity = new BaggageDolly.BaggageDollyEntity(type);
                baggageDollyEntity.capacity = Mathf.CeilToInt((float)capacity / count);
                AttachNewDolly(baggageDollyEntity);
            }
        }
        /// <summary>
        /// With count 1, the single dolly gets the tug's full capacity.
        /// </summary>
        private void AttachNewDolly()
        {
            AttachDollies(1, BaggageDolly.Type.Bulk);
        }

        /// <summary>
        /// Creates the TrailersAgentPart on demand if Awake found none. The rotation is written
        /// into the entity before it is stored, so saved dollies keep it.
        /// </summary>
        private void AttachNewDolly(BaggageDolly.BaggageDollyEntity e)
        {
            if(m_trailersAgentPart == null)
            {
                m_trailersAgentPart = gameObject.AddComponent<TrailersAgentPart>();
                m_trailersAgentPart.truck = gameObject;
            }

            e.localRotation = new SerializableVector3(-90, 0, -90);
            entity.dolliesEntities.Add(e);
            AttachDolly(e);
        }


        /// <summary>
        /// The first dolly is placed at the tug's connection point and each later one at the
        /// previous dolly's back connection point, with height flattened to 0. The dolly must be
        /// added to dollies before AttachDollyAsTrailer, which uses the list count.
        /// </summary>
        private BaggageDolly AttachDolly(BaggageDolly.BaggageDollyEntity dollyEntity)
        {
            var dolly = CreateDolly(dollyEntity);
            dolly.Load(dollyEntity);
            Vector3 pos;
            if (dollies.Count == 0)
                pos = dollyConnectionPoint.transform.position;
            else
                pos = dollies.Last().backConnectionPoint.position;

            pos.y = 0;
            dolly.transform.position = pos;

            dollies.Add(dolly);
            AttachDollyAsTrailer(dolly);
            return dolly;
        }
        private void AttachDollies(List<BaggageDolly.BaggageDollyEntity> dolliesEntities)
        {
            if (m_trailersAgentPart == null)
            {
                m_trailersAgentPart = gameObject.AddComponent<TrailersAgentPart>();
                m_trailersAgentPart.truck = gameObject;
            }
            for (int i = 0; i < dolliesEntities.Count; i++)
            {
                var baggageDollyEntity = dolliesEntities[i];
                AttachDolly(baggageDollyEntity);
            }
        }
        /// <summary>
        /// Destroys the dolly objects, clears both lists and removes the trailers.
        /// currentWorkingDolly is left as it is.
        /// </summary>
        private void DettachAllDollies()
        {
            for (int i = 0; i < dollies.Count; i++)
            {
                Destroy(dollies[i].gameObject);
            }
            dollies.Clear();
            entity.dolliesEntities.Clear();
            if (m_trailersAgentPart != null)
                m_trailersAgentPart.RemoveAllTrailers();
        }

        /// <summary>
        /// The saved local position is used as the spawn position. SetParent with
        /// worldPositionStays false keeps those values as local to the tug, and AttachDolly then
        /// sets the world position.
        /// </summary>
        private BaggageDolly CreateDolly(BaggageDolly.BaggageDollyEntity entity)
        {
            var dolly = Instantiate(dollyPrefab, entity.localPosition, Quaternion.Euler(entity.localRotation));
            dolly.transform.SetParent(transform, false);
            dolly.entity = entity;
            return dolly;
        }

        /// <summary>
        /// Because the new dolly is already in the list, dollies.Count - 1 is its own index, so the
        /// first dolly starts at the connection distance with no extra offset.
        /// </summary>
        private void AttachDollyAsTrailer(BaggageDolly newDolly)
        {
            // The offset grows by 3 for each attached dolly, and each trailer spans 2. With a
            // connection z of -1.5 and 2 dollies, the range is 4.5 to 6.5.
            float startDistance = -dollyConnectionPoint.localPosition.z + (dollies.Count - 1) * 3;
            m_trailersAgentPart.AddTrailer(newDolly.gameObject, startDistance, startDistance + 2);
        }

        /// <summary>
        /// Calling this always throws NotSupportedException.
        /// </summary>
        public Requests.Blocker CreateCountBlocker(int x) => throw new System.NotSupportedException();
    }
}
