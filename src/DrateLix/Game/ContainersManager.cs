/*
 * Builds and tracks luggage container actors for the base actor manager. Container entities are
 * read from and written to SaveData. Each entity becomes an instantiated prefab under the shared
 * luggage parent, and prefabs are loaded once by name and then cached. Lookups by cargo id and
 * bulk removal scan the managed object list.
 */
using System;
using System.Collections.Generic;
using Settings;
using UnityEngine;

namespace DrateLix.Game
{
    public class ContainersManager : BaseActorManager<LuggageContainer, LuggageContainer.LuggageContainerEntity>
    {
        private Dictionary<string, LuggageContainer> m_cache = new Dictionary<string, LuggageContainer>();

        protected override List<LuggageContainer.LuggageContainerEntity> GetSavedEntities(SaveData saveData)
        {
            // Save data without a container list yields a new empty list, so callers never get
            // null.
            if (saveData.containerEntities == null)
            {
                return new List<LuggageContainer.LuggageContainerEntity>();
            }
            return saveData.containerEntities;
        }

        protected override void SaveEntities(SaveData saveData, List<LuggageContainer.LuggageContainerEntity> entities)
        {
            saveData.containerEntities = entities;
        }

        protected override LuggageContainer CreateObject(LuggageContainer.LuggageContainerEntity entity)
        {
            var luggageParent = ObjectsContainer.GetLuggageContainer();
            var instantiated = UnityEngine.Object.Instantiate(GetPrefab(entity.prefabName), luggageParent, false);
            // The far-off position is set before the entity is attached and its transform applied,
            // so anything ApplyToTransform sets overrides it.
            instantiated.transform.position = new Vector3(10000f, 10000f, 10000f);
            instantiated.entity = entity;
            entity.ApplyToTransform(instantiated.transform);
            return instantiated;
        }

        public LuggageContainer GetPrefab(string name)
        {
            var nameIdentifier = name;
            // The first request for a name loads the prefab through ResourceLoader and caches the
            // result; later calls for the same name return the cached prefab.
            if (!m_cache.TryGetValue(nameIdentifier, out var config) )
            {
                config = ResourceLoader.Load<LuggageContainer>(nameIdentifier);
                m_cache.Add(nameIdentifier, config);
            }
            return config;
        }

        public List<LuggageContainer> GetContainersForFlight(ulong cargoId)
        {
            var containers = new List<LuggageContainer>();
            // This is a linear scan over every managed container; an unknown cargo id gives an
            // empty list.
            foreach (var container in m_objects)
            {
                if (container.entity.cargoId == cargoId)
                {
                    containers.Add(container);
                }
            }
            return containers;
        }

        public void RemoveAllFor(ulong id)
        {
            // FindAll returns a separate list, so the loop does not iterate m_objects while
            // DestroyAndRemove runs.
            var containers = m_objects.FindAll(x => x.entity.id == id);
            foreach (var container in containers)
            {
                DestroyAndRemove(container, false);
            }
            containers.Clear();
        }
    }
}
