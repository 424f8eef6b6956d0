using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using ExtensionMethods;

/// <summary>
/// Class for singlehandly storing all links between objects
/// </summary>
public static class ObjectLinker
{
    /// <summary>
    /// One keeps at most one link per group from the source: setting a new target unlinks the
    /// others in both directions. Multiple leaves existing links in place.
    /// </summary>
    public enum Mode
    {
        One,
        Multiple
    }
    /// <summary>
    /// The subscriber's id comes first. An oldStatus of 0 reports a new link, and a newStatus of 0
    /// is what a removed link reports.
    /// </summary>
    public delegate void Callback(ulong subscribedObjectId, ulong newRelatedObjectId, ushort oldStatus, ushort newStatus, int group);

    public static void Register(ILinkedObject linkedObject)
    {
        // Registering an id that is already present replaces the earlier object.
        m_linkedObjects[linkedObject.id] = linkedObject;
    }
    public static void Unregister(ILinkedObject linkedObject)
    {
        m_linkedObjects.Remove(linkedObject.id);
    }
    public static ILinkedObject Get(ulong id)
    {
        m_linkedObjects.TryGetValue(id, out ILinkedObject obj);
        return obj;
    }

    /// <summary>
    /// Callback when a relation status is updated
    /// </summary>
    /// <param name="id">Objects to subscribe</param>
    /// <param name="callback">Callback with oldStatus and newStatus</param>
    public static void Subscribe(ulong id, Callback callback)
    {
        // The same callback can be added twice and will then fire twice. List.Remove in
        // Unsubscribe drops one instance per call.
        m_callbacks.GetOrCreate(id).Add(callback);
    }

    /// <summary>
    /// Unsubscribe from relation status updates
    /// </summary>
    /// <param name="id">Object</param>
    /// <param name="callback">Key tp unsubscribe</param>
    public static void Unsubscribe(ulong id, Callback callback)
    {
        if (m_callbacks.TryGetValue(id, out List<Callback> callbacks))
        {
            callbacks.Remove(callback);
            if (callbacks.Count == 0)
                m_callbacks.Remove(id);
        }
    }

    /// <summary>
    /// Sets relation status between objects
    /// </summary>
    /// <param name="from">Start from</param>
    /// <param name="to">Point from</param>
    /// <param name="relationStatus">New relation status</param>
    /// <param name="mode">One removes other relations in the group, Multiple keeps them</param>
    /// <param name="silent">If silent, we don't call callbacks. Used for loading.</param>
    public static void SetRelationStatus(ulong from, ulong to, int group, ushort relationStatus, Mode mode, bool silent)
    {
        // Only the source side is written here. A reverse link needs its own call with from and to
        // swapped.
        Dictionary<int, List<ulong>> fromGroupDict = m_groups.GetOrCreate(from);
        // Only subscribers of from are notified. Subscribers of to hear nothing from this method.
        m_callbacks.TryGetValue(from, out var fromCallbacks);
        fromCallbacks = fromCallbacks?.ToList(); //caller might call unsubscribe

        ushort oldToStatus = 0;
        List<ulong> fromGroup = fromGroupDict.GetOrCreate(group);
        Dictionary<ulong, ushort> fromStatusDict = m_relations.GetOrCreate(from);

        bool add = true;
        // i advances only when an entry stays. In Mode.One, RemoveRelation also deletes connected
        // from fromGroup, so the next entry slides into index i.
        for(int i = 0; i < fromGroup.Count;)
        {
            ulong connected = fromGroup[i];
            // Every id in a group list must have a status entry, or the indexer throws
            // KeyNotFoundException.
            ushort status = fromStatusDict[connected];
            if(connected == to)
            {
                oldToStatus = status;
                fromStatusDict[connected] = relationStatus;
                if (!silent)
                    fromCallbacks?.ForEach(a => a(from, to, oldToStatus, relationStatus, group));
                ++i;
                add = false;
            }
            else if (mode == Mode.One)
            {
                // Needs connected to hold the reverse link in the same group. The both-way removal
                // indexes m_relations[connected] and m_groups[connected][group] directly and
                // throws if they are absent.
                RemoveRelation(connected, from, group, true);
                if (!silent)
                    fromCallbacks?.ForEach(a => a(from, connected, status, 0, group));
            }
            else if (mode == Mode.Multiple)
            {
                ++i;
                continue;
            }
            else
            {
                ++i;
                continue;
            }
        }

        // Reached only when to was not already in this group.
        if(add)
        {
            fromGroup.Add(to);
            // Statuses are keyed per pair, not per group. If to is already linked in another group
            // of the same source, its existing status is kept and only the group membership is
            // added.
            if (!fromStatusDict.ContainsKey(to))
                fromStatusDict.Add(to, relationStatus);
            else
                Debug.Log($"Linking error, key {to} already exists");

            if (!silent)
                fromCallbacks?.ForEach(a => a(from, to, 0, relationStatus, group));
        }
    }

    /// <summary>
    /// Notifies both sides without changing any stored status. oldStatus is always passed as 0.
    /// </summary>
    public static void Update(ulong from, ulong to, int group, ushort relationStatus)
    {
        if (m_callbacks.TryGetValue(from, out List<Callback> callbacksFrom))
        {
            var buffCallback = new List<Callback>(callbacksFrom); //caller might call unsubscribe
            buffCallback.ForEach(a => a(from, to, 0, relationStatus, group));
        }
        if (m_callbacks.TryGetValue(to, out List<Callback> callbacksTo))
        {
            var buffCallback = new List<Callback>(callbacksTo); //caller might call unsubscribe
            buffCallback.ForEach(a => a(to, from, 0, relationStatus, group));
        }
    }

    /// <summary>
    /// Remove all relations to this object, and all relations from this object
    /// </summary>
    /// <param name="toId">Object id</param>
    public static void RemoveAllRelations(ulong toId)
    {
        // Both lookups use toId. If it has no relations or no groups, nothing is removed.
        List<ulong> keysFrom = GetRelations(toId);
        if (keysFrom == null)
            return;
            
        Dictionary<int, List<ulong>> groupsTo = GetGroups(toId);
        if (groupsTo == null)
            return;

        foreach (ulong from in keysFrom)
        {
            foreach (KeyValuePair<int, List<ulong>> group in groupsTo)
            {
                // Each pair is removed in both directions, once per group that lists it. No
                // callbacks fire.
                if (group.Value.Contains(from))
                    RemoveRelation(toId, from, group.Key, true);
            }
        }
    }

    /// <summary>
    /// Get relations
    /// </summary>
    /// <param name="toId"></param>
    /// <returns></returns>
    public static List<ulong> GetRelations(ulong toId)
    {
        if (!m_relations.TryGetValue(toId, out Dictionary<ulong, ushort> relation))
            return null;
        // Returns a copy of the keys, so changing the result leaves the links untouched.
        return relation.Keys.ToList();
    }

    /// <summary>
    /// Get relations connected to id in group
    /// </summary>
    /// <param name="toId">Relation to</param>
    /// <param name="group">Relation group</param>
    /// <returns></returns>
    public static List<ulong> GetRelations(ulong toId, int group)
    {
        if (!m_groups.TryGetValue(toId, out Dictionary<int, List<ulong>> groups))
            return null;
        if (!groups.TryGetValue(group, out List<ulong> list))
            return null;
        // Returns the stored list, not a copy. Adding or removing through it changes group
        // membership without updating m_relations.
        return list;
    }

    /// <summary>
    /// Returns all groups which this id is connected to
    /// </summary>
    /// <param name="toId">Object id</param>
    /// <returns></returns>
    public static Dictionary<int, List<ulong>> GetGroups(ulong toId)
    {
        if (!m_groups.TryGetValue(toId, out Dictionary<int, List<ulong>> group))
            return null;
        return group;
    }

    /// <summary>
    /// Returns relation status between objects
    /// </summary>
    /// <param name="from">Point from</param>
    /// <param name="to">Point to</param>
    /// <returns></returns>
    public static ushort GetRelationStatus(ulong from, ulong to)
    {
        // 0 means both "no link" and a stored status of 0, and the two cannot be told apart.
        if (!m_relations.TryGetValue(from, out Dictionary<ulong, ushort> relations))
            return 0;
        if (!relations.TryGetValue(to, out ushort status))
            return 0;
        return status;
    }

    public static TEnum GetEnumRelationStatus<TEnum>(ulong from, ulong to) where TEnum : struct, IConvertible
    {
        // Unboxing a boxed ushort succeeds only for a TEnum whose underlying type is ushort. Any
        // other enum throws InvalidCastException.
        return (TEnum)(object)GetRelationStatus(from, to);
    }

    //------------------DICT MANAGING-------------------------

    /// <summary>
    /// From id dictionary of related id to relation status
    /// </summary>
    static Dictionary<ulong, Dictionary<ulong, ushort>> m_relations = new Dictionary<ulong, Dictionary<ulong, ushort>>();

    /// <summary>
    /// From id dictionary of group to related ids
    /// </summary>
    static Dictionary<ulong, Dictionary<int, List<ulong>>> m_groups = new Dictionary<ulong, Dictionary<int, List<ulong>>>();

    /// <summary>
    /// Callbacks for different ids
    /// </summary>
    static Dictionary<ulong, List<Callback>> m_callbacks = new Dictionary<ulong, List<Callback>>();

    static Dictionary<ulong, ILinkedObject> m_linkedObjects = new Dictionary<ulong, ILinkedObject>();

    /// <summary>
    /// Save linked objects
    /// </summary>
    /// <param name="saveData"></param>
    public static void Save(SaveData saveData)
    {
        // Stores references to the live dictionaries, so later link changes are visible through
        // saveData.
        saveData.linkedObjectsRelations[typeof(int)] = m_relations;
        saveData.linkedObjectsGroups[typeof(int)] = m_groups;
    }

    /// <summary>
    /// Loads saved linked objects
    /// </summary>
    /// <param name="saveData"></param>
    public static void Load(SaveData saveData)
    {
        // Only links and groups are replaced. Callbacks and registered objects stay as they are.
        m_relations = saveData.linkedObjectsRelations[typeof(int)];
        m_groups = saveData.linkedObjectsGroups[typeof(int)];
    }

    public static void RemoveRelation(ulong from, ulong to, int group, bool bothDirectional)
    {
        // The dictionaries are reached through indexers, so the ids and the group must already
        // exist or KeyNotFoundException is thrown.
        m_relations[from].Remove(to);
        m_groups[from][group].Remove(to);

        if (bothDirectional)
        {
            m_relations[to].Remove(from);
            m_groups[to][group].Remove(from);
        }
    }
    /// <summary>
    /// Clear all data
    /// </summary>
    public static void Clear()
    {
        m_groups.Clear();
        m_relations.Clear();
        m_callbacks.Clear();
        m_linkedObjects.Clear();
    }

    /// <summary>
    /// Remove every relation to objects not from list, return true if modified
    /// </summary>
    /// <param name="validIds"></param>
    /// <returns></returns>
    public static bool RemoveRelationNotInList(HashSet<ulong> validIds)
    {
        bool modified = false;

        var toRemove = new List<ulong>();
        // Ids found here are taken out of validIds. The caller's set is modified and afterwards
        // holds only valid ids that had no entry.
        foreach (var idToRels in m_relations) //collecting to remove
        {
            if(!validIds.Contains(idToRels.Key))
                toRemove.Add(idToRels.Key);
            else
                validIds.Remove(idToRels.Key); //removing already existing values
        }

        foreach (ulong toRemoveId in toRemove)
        {
            bool subRemoved = false;

            foreach (var idToRelation in m_relations) //removing from branches
                subRemoved |= idToRelation.Value.Remove(toRemoveId);
            //removing from main dict
            modified |= subRemoved | m_relations[toRemoveId].Count > 0;
            m_relations.Remove(toRemoveId);

            subRemoved = false;
            foreach (var idToGroup in m_groups) //removing from branches
                foreach (var groupToIDs in idToGroup.Value)
                    subRemoved |= groupToIDs.Value.Remove(toRemoveId);
            //removing from main dict
            modified |= subRemoved;
            m_groups.Remove(toRemoveId);
        }
        
        return modified;
    }
}
