/*
 * Keeps a list of log records for each numeric entity id, each record holding a message, its tags
 * and whether it was logged for that entity alone. All public Log overloads go through one private
 * Log that creates an id's list on its first message. The two-entity overloads write the same
 * message to both ids, marked non-exclusive. GetMessages filters by exclusivity and tags and
 * returns messages in recording order, and an unknown id yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

//uses ID's to log to the route an entity takes
public sealed class EntityLogger
{
    //KeyValuePair
    //key = id of the entity
    //value = Log of messagees
    private Dictionary<ulong, List<LogRecord>> m_entityMessages = new Dictionary<ulong, List<LogRecord>>();
    

    //returns all recorded messages for an entity
    public List<string> GetMessages(ulong entityId, List<string> tags = null, bool? exclusive = null)
    {
        List<string> rtn = new List<string>();
        if (m_entityMessages.ContainsKey(entityId))
        {
            foreach (LogRecord record in m_entityMessages[entityId])
            {
                if (record.CheckExclusivity(exclusive) && record.CheckTags(tags))
                {
                    rtn.Add(record.message);
                }
            }
        }
        return rtn;
    }

    //returns the messages recorded for this entity alone
    public List<string> GetExclusiveMessages(ulong entityId)
    {
        List<string> rtn = new List<string>();
        if (m_entityMessages.ContainsKey(entityId))
        {
            foreach (LogRecord record in m_entityMessages[entityId])
            {
                if (record.CheckExclusivity(true))
                {
                    rtn.Add(record.message);
                }
            }
        }
        return rtn;
    }

    //clears all messages
    public void Clear()
    {
        m_entityMessages.Clear();
    }

    //Record a message to this entity
    public void Log(ulong entittyId, string message)
    {
        Log(entittyId, message, null, true);
    }

    public void Log(ulong entittyId, string message, List<string> tags)
    {
        Log(entittyId, message, tags, true);
    }

    //record a message to both entities
    public void Log(ulong entityId1, ulong entityId2, string message)
    {
        Log(entityId1, entityId2, message, null);
    }

    public void Log(ulong entityId1, ulong entityId2, string message, List<string> tags)
    {
        // Both records keep a reference to the same tags list, so later changes to that list
        // affect filtering for both entities.
        Log(entityId1, message, tags, false);
        Log(entityId2, message, tags, false);
    }

    //Record a message to this entity
    private void Log(ulong entittyId, string message, List<string> tags, bool isExclusive)
    {

        // A list is only created when a record is added, so every stored id has at least one
        // record.
        if (!m_entityMessages.TryGetValue(entittyId, out List<LogRecord> entityMessages))
        {
            entityMessages = new List<LogRecord>();
            m_entityMessages[entittyId] = entityMessages;
        }

        entityMessages.Add(new LogRecord(message, tags, isExclusive));

    }


    private sealed class LogRecord
    {
        public string message { get; private set; }
        private bool isExclusive;
        private List<string> tags;

        public LogRecord(string message, List<string> tags, bool isExclusive)
        {
            this.isExclusive = isExclusive;
            this.message = message;

            if(tags != null)
            {
                this.tags = tags;
            }
            else
            {
                this.tags = new List<string>(); //avoid lots of nulls
            }
        }

        public bool CheckTags(List<string> tags)
        {
            // A record passes when no filter is given, or when it shares at least one tag with the
            // filter. For example, record tags {a,b} with filter {b,c} passes, while an untagged
            // record never passes a non-empty filter.
            return tags == null || tags.Count == 0 || 
                this.tags.Where(tags.Contains).Count() > 0   ;
        }

        public bool CheckExclusivity(bool? exclusive)
        {
            // A null filter accepts both kinds, true keeps only single-entity records, and false
            // keeps only records logged to a pair.
            return exclusive == null || isExclusive == exclusive;
        }

    }
}
