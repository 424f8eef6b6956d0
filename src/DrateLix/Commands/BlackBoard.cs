/*
 * Keeps the link between entity ids seen when a scenario was recorded and the ids of the same
 * entities when it is played back. Each entity-creation report gets the next record number from a
 * counter. In Recording mode the created ids are stored under that number. In Playing mode the ids
 * stored under that number are mapped to the new ids, and GetUpdatedEntityId then translates them.
 * Playback must report creations in the same order as recording did, because records are matched
 * only by that counter.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using UnityEngine;

namespace DrateLix.Commands
{
    [Serializable]
    public class BlackBoard : IDeserializationCallback, IBlackBoard
    {
        /// <summary>
        /// Unknown is the state after construction, a full Clear and deserialization; in it
        /// GetUpdatedEntityId returns 0 and EntitiesCreated stores nothing.
        /// </summary>
        public enum Mode
        {
            Unknown,
            Recording,
            Playing
        }

        Dictionary<ulong, ulong> m_commandIdToEntityId = new Dictionary<ulong, ulong>();
        Dictionary<ulong, List<ulong>> m_commandIdToEntityIdList = new Dictionary<ulong, List<ulong>>();

        [NonSerialized]
        List<ulong> m_commandsIdQueue = new List<ulong>();
        [NonSerialized]
        ulong m_nextRecord = 0;
        [NonSerialized]
        Dictionary<ulong, ulong> m_updatedEntity = new Dictionary<ulong, ulong>();
        [NonSerialized]
        Mode m_mode = Mode.Unknown;

        public void SetMode(Mode mode)
        {
            m_mode = mode;
        }

        /// <summary>
        /// With progressOnly the recorded maps and the mode are kept, and only the playback counter
        /// and the old-to-new map are reset, so the same recording can be played again.
        /// </summary>
        public void Clear(bool progressOnly = false)
        {
            if (!progressOnly)
            {
                m_mode = Mode.Unknown;
                m_commandsIdQueue.Clear();
                m_commandIdToEntityIdList.Clear();
            }

            m_nextRecord = 0;
            m_updatedEntity.Clear();
        }

        /// <summary>
        /// Replays the other board's creation records, in its queue order, through this board's own
        /// counter, so they are renumbered into this board's sequence after its existing records.
        /// </summary>
        public void AcceptChanges(BlackBoard other)
        {
            for (int i = 0; i < other.m_commandsIdQueue.Count; i++)
            {
                var recordId = other.m_commandsIdQueue[i];
                EntitiesCreated(other.m_commandIdToEntityIdList[recordId]);
            }
        }

        public void EntityCreated(ulong freshEntity)
        {
            EntitiesCreated(new List<ulong>() { freshEntity });
        }

        public void EntitiesCreated(List<ulong> freshEntities)
        {
            // Record numbers start at 1 and advance on every call, whatever the mode.
            m_nextRecord++;
            if (m_mode == Mode.Recording)
            {
                // The caller's list is stored by reference, not copied.
                m_commandIdToEntityIdList[m_nextRecord] = freshEntities;
                m_commandsIdQueue.Add(m_nextRecord);
            }
            else if (m_mode == Mode.Playing)
            {
                if (!m_commandIdToEntityIdList.TryGetValue(m_nextRecord, out var oldEntities))
                {
                    // this log is shown when a downstream command require upstream entities to exists
                    Debug.LogWarning("no old entity for the fresh one" + freshEntities);
                    oldEntities = new List<ulong>();
                    if (m_commandIdToEntityId.TryGetValue(m_nextRecord, out var oldEntityId))
                    {
                        oldEntities.Add(oldEntityId);
                    }
                }

                // Ids are paired by position. For example, recorded record 3 = [10, 11] and fresh
                // [20] give 10→20 and 11→11: an old id with no fresh partner maps to itself.
                for (int i = 0; i < oldEntities.Count; i++)
                {
                    var oldEntity = oldEntities[i];
                    var freshEntity = freshEntities.Count <= i ? oldEntity : freshEntities[i];
                    m_updatedEntity[oldEntity] = freshEntity;
                    Debug.LogFormat("Updated fresh {0} record {1} old {2}", freshEntity, m_nextRecord, oldEntity);
                }
            }
        }

        /// <summary>
        /// In Playing mode an id with no recorded mapping passes through unchanged.
        /// </summary>
        public ulong GetUpdatedEntityId(ulong entityId)
        {
            ulong activeEntity = 0;
            if (m_mode == Mode.Recording)
            {
                activeEntity = entityId;
            }
            else if (m_mode == Mode.Playing)
            {
                ulong freshEntity = 0;
                if (m_updatedEntity.TryGetValue(entityId, out freshEntity))
                {
                    activeEntity = freshEntity;
                }
                else
                {
                    activeEntity = entityId;
                }

                Debug.LogFormat(" Get update old entityId = {0} new {1} ", entityId, activeEntity);
            }

            return activeEntity;
        }

        /// <summary>
        /// Non-serialized fields get no initializers on deserialization, so they are rebuilt here.
        /// Every pair in the single-id map is turned into a one-element list record.
        /// </summary>
        public void OnDeserialization(System.Object sender)
        {
            m_updatedEntity = new Dictionary<ulong, ulong>();
            m_commandsIdQueue = new List<ulong>();

            if (m_commandIdToEntityId != null && m_commandIdToEntityId.Count > 0)
            {
                foreach (var commandEntity in m_commandIdToEntityId)
                {
                    m_commandIdToEntityIdList.Add(commandEntity.Key, new List<ulong>() { commandEntity.Value });
                }
            }

            m_mode = Mode.Unknown;
            m_nextRecord = 0;

        }

    }
}
