/*
 * Adds the ISaveData game lifecycle to the savable collection. NewGame replaces the entity with an
 * empty one and PrepareToLoadGame clears everything. LoadGame takes the saved entity, empties its
 * list, and re-adds one object per saved entity through CreateAndRegister, which rebuilds that
 * list. Loaded then calls StartAfterLoading on each object.
 */
using DrateLix;
using System.Collections.Generic;
using System;

namespace DrateLix
{
    public abstract class SavableObjectManager<T, E> : SavableObjectCollection<T, E>, ISaveData where T : SavableObject where E : SavableObject.SavableObjectEntity
    {
        [Serializable]
        public class SavableObjectManagerEntity : SavableObjectCollectionEntity
        {
        }

        public SavableObjectManager(SavableObjectManagerEntity entity) : base(entity)
        {
        }

        protected virtual T CreateAndRegister(E entity)
        {
            var o = Create(entity);
            Add(o);
            return o;
        }

        protected virtual T Create(E entity)
        {
            // The entity's runtime class must be nested inside the object class, which needs a
            // public constructor taking that entity; for example, an entity of type Foo.FooEntity
            // produces a new Foo.
            return Activator.CreateInstance(entity.GetType().DeclaringType, new object[] { entity }) as T;
        }

        public virtual void NewGame(GameSetup gameSetup)
        {
            entity = new SavableObjectManagerEntity();
        }
     
        public virtual void SaveGame(SaveData saveData)
        {
            SaveEntity(saveData);
        }

        protected abstract void SaveEntity(SaveData saveData);

        protected abstract SavableObjectManagerEntity GetSavedEntity(SaveData saveData);

        public virtual void PrepareToLoadGame()
        {
            Clear();
        }

        public virtual void LoadGame(SaveData saveData)
        {
            entity = GetSavedEntity(saveData);
            if (entity == null)
            {
                // Missing data logs a warning and leaves an empty entity with no objects.
                UnityEngine.Debug.LogWarning($"no data for {ToString()}");
                entity = new SavableObjectManagerEntity();
                return;
            }
            // The list is copied and then cleared because Add inserts each entity back into
            // entity.entities; without the clear, every entity would appear twice.
            var entities = new List<E>(entity.entities);
            entity.entities.Clear();
            foreach (var e in entities)
                CreateAndRegister(e);
        }

        public virtual void Loaded(SaveData saveData)
        {
            // Iterates over a copy so that StartAfterLoading can add or remove objects without
            // breaking the enumeration.
            foreach (var o in new List<T>(m_objects))
                o.StartAfterLoading();
        }

        public virtual void NewGameLoaded(GameSetup gameSetup)
        {

        }
    }
}
