/*
 * Keeps a list of savable objects in step with a serializable entity that holds their entities in
 * the same order, plus lookup maps by entity id and by exact runtime class. Insert writes to all
 * of these together and RemoveAt removes from all of them by index, keeping the rule that
 * m_objects[i].entity is entity.entities[i]. The id-based Get overloads throw for unknown ids,
 * while the type-based ones return an empty list.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace DrateLix
{
    public abstract class SavableObjectCollection<T, E> : SavableObject where T : SavableObject where E : SavableObject.SavableObjectEntity
    {
        [Serializable]
        public class SavableObjectCollectionEntity : SavableObject.SavableObjectEntity
        {
            /// <summary>
            /// The saved form of the collection, matched to m_objects by position.
            /// </summary>
            public List<E> entities = new List<E>();
        }

        /// <summary>
        /// Hides the base entity with typed access; the setter replaces the whole entity without
        /// touching m_objects or the maps.
        /// </summary>
        public new SavableObjectCollectionEntity entity { get { return GetEntity<SavableObjectCollectionEntity>(); } set { base.entity = value; } }

        protected List<T> m_objects = new List<T>();
        protected Dictionary<ulong, T> m_objectsById = new Dictionary<ulong, T>();
        protected Dictionary<Type, List<T>> m_objectsByType = new Dictionary<Type, List<T>>();

        public SavableObjectCollection(SavableObjectCollectionEntity entity) : base(entity)
        {
        }

        /// <summary>
        /// The setter swaps the list without rebuilding the maps or the entity list.
        /// </summary>
        public List<T> objects { get { return m_objects; } set { m_objects = value; } }

        /// <summary>
        /// Creates the bucket for an object's exact class on first use; a bucket emptied by
        /// RemoveAt stays in the map.
        /// </summary>
        protected List<T> GetObjectByTypeList(T obj)
        {
            List<T> lst;
            if (!m_objectsByType.TryGetValue(obj.GetType(), out lst))
            {
                lst = new List<T>();
                m_objectsByType.Add(obj.GetType(), lst);
            }
            return lst;
        }

        public virtual void Add(T obj, bool addToEntity = true)
        {
            // Appending is an insert at index Count.
            Insert(obj, m_objects.Count, addToEntity);
        }

        public virtual void Insert(T obj, int index, bool addToEntity = true)
        {
            m_objects.Insert(index, obj);
            // With addToEntity false the entity list is left unchanged; the (E) cast throws if the
            // object's entity is not an E.
            if (addToEntity)
                entity.entities.Insert(index, (E)obj.entity);
            // A repeated id throws here, after m_objects and the entity list have already received
            // the object.
            m_objectsById.Add(obj.entity.id, obj);
            var lst = GetObjectByTypeList(obj);
            lst.Add(obj);
        }

        public virtual void Remove(T obj)
        {
            // IndexOf takes the first equal element; an object not in the list is ignored.
            var index = m_objects.IndexOf(obj);
            if (index >= 0)
                RemoveAt(index);
        }

        public virtual void RemoveAt(int index)
        {
            var o = m_objects[index];
            m_objects.RemoveAt(index);
            // Removes at the same index, which depends on the two lists matching by position.
            entity.entities.RemoveAt(index);
            m_objectsById.Remove(o.entity.id);
            var lst = GetObjectByTypeList(o);
            lst.Remove(o);
        }

        public virtual void Clear()
        {
            m_objects.Clear();
            entity.entities.Clear();
            m_objectsById.Clear();
            m_objectsByType.Clear();
        }

        public virtual bool Contains(T obj)
        {
            return m_objects.Contains(obj);
        }

        /// <summary>
        /// Removes object from list, if it's present. Does nothing in other case.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns>true if removed, false in other case</returns>
        public virtual bool RemoveIfContains(T obj)
        {
            // Contains and then Remove's IndexOf each scan the list, so this costs two linear
            // searches.
            if (Contains(obj))
            {
                Remove(obj);
                return true;
            }
            return false;
        }

        public virtual bool TryGet(ulong entityId, out T result)
        {
            return m_objectsById.TryGetValue(entityId, out result);
        }

        public virtual T Get(ulong entityId)
        {
            // Throws KeyNotFoundException for an id that is not present.
            return m_objectsById[entityId];
        }

        public virtual TType Get<TType>(ulong entityId) where TType : T
        {
            return (TType)m_objectsById[entityId];
        }

        public virtual T Get(E entity)
        {
            return m_objectsById[entity.id];
        }

        public virtual TType Get<TType>(E entity) where TType : T
        {
            return (TType)m_objectsById[entity.id];
        }

        public virtual List<T> Get(List<ulong> ids)
        {
            // Results follow the order of ids, a repeated id yields the same object twice, and the
            // first unknown id throws.
            var res = new List<T>(ids.Count);
            foreach (var id in ids)
                res.Add(Get(id));
            return res;
        }

        public virtual List<T> Get(Type type)
        {
            List<T> lst;
            // Returns the live bucket, so callers that change it change the index; an unknown type
            // gives a new empty list.
            return m_objectsByType.TryGetValue(type, out lst) ? lst : new List<T>();
        }

        /// <summary>
        /// Matches the exact class only; objects of subclasses of TType are not included.
        /// </summary>
        public virtual List<T> Get<TType>() where TType : T
        {
            var type = typeof(TType);
            return Get(type);
        }

        public virtual List<T> Get(List<Type> types)
        {
            // Concatenates the buckets in the order of types, so a type listed twice contributes
            // its objects twice.
            List<T> res = new List<T>();
            foreach (var type in types)
            {
                var lst = Get(type);
                res.AddRange(lst);
            }
            return res;
        }

        public virtual List<T> Get(List<E> entities)
        {
            List<T> res = new List<T>(entities.Count);
            foreach (var e in entities)          
                res.Add(Get(e));
            return res;
        }
    }
}
