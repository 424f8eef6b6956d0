using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


/// <summary>
/// Orders items so each comes after the items it was declared to follow, and reports the dependency
/// cycles that keep the rest from being ordered.
/// </summary>
public class PriorityResolver<T> where T : IComparable, IEquatable<T>
{
   

    public class Item
    {
        public readonly T m_item;
        public readonly List<T> m_dependeeList = new List<T>();

        public Item(T t)
        {
            m_item = t;
        }
        
        /// <summary>
        /// Returns this so several dependees can be chained on one item.
        /// </summary>
        public Item After(T dependee)
        {
            m_dependeeList.Add(dependee);
            return this;
        }
    };
    
    public class Error
    {
        public List<T> chain;
    };

    public Item Add(T t)
    {
        var item = new Item(t);
        m_items.Add(item);
        return item;
    }

    // returns the items sorted by their dependencies and the dependency cycles found
    public (List<T>, List<Error>) ToList()
    {
        // Tracks emitted values, so a value added twice with no dependees is emitted only once.
        HashSet<T> added = new HashSet<T>();
        var errors = new List<Error>();
        var r = new List<T>();
        // 1st step do the simple sorting: all that don't have dependencies use them to remove other dependencies
        for (var index = 0; index < m_items.Count; index++)
        {
            var item = m_items[index];
            // if no dependee, it can be added
            if (item.m_dependeeList.Count == 0 && !added.Contains(item.m_item))
            {
                // work on it
                r.Add(item.m_item);
                added.Add(item.m_item);

                // remove dependency from all other
                for (var i = 0; i < m_items.Count; i++)
                {
                    // This empties the stored dependee lists, so ToList consumes the resolver's
                    // state.
                    m_items[i].m_dependeeList.Remove(item.m_item);
                }

                // loops until all remaining items have one or more dependees
                index = -1;
            }
        }

        // 2nd step: find errors
        if (r.Count != m_items.Count)
        {
            // Every leftover item still has at least one unresolved dependee, either on a cycle or
            // behind one.
            var failed = m_items.Where(x => !added.Contains(x.m_item)).ToList();
            added.Clear();
            while (failed.Count > 0)
            {
                Item item = failed[0];
                List<T> chainToCheck = new List<T>();
                // found root
                if (CheckIfContains(item, chainToCheck, item.m_item, t => failed.Find(x => t.Equals(x.m_item))))
                {
                    // The chain is filled on the way back from the deepest dependee, and this
                    // closes it. For example, A after B and B after A gives [B, A].
                    chainToCheck.Add(item.m_item);
                    errors.Add(new Error(){chain = chainToCheck});
                }

                // Removing the examined item from the others' dependees stops the same cycle being
                // reported again from each of its members.
                failed.Remove(item);

                // remove cycles that are not present in the root cycle
                for (var i = 0; i < failed.Count; i++)
                {
                    failed[i].m_dependeeList.Remove(item.m_item);
                }
                
            }
        
        }
            
        return (r, errors);
    }

    private readonly List<Item> m_items = new List<Item>();

    // recursive search  
    private static bool CheckIfContains(Item item, List<T> chainToCheck, T terminator,
        Func<T, Item> itemProvider)
    {
        return CheckIfContains(item, chainToCheck, terminator, itemProvider, new HashSet<T>());
    }

    private static bool CheckIfContains(Item item, List<T> chainToCheck, T terminator,
        Func<T, Item> itemProvider, HashSet<T> visited)
    {
        if (!visited.Add(item.m_item))
        {
            return false;
        }
        // This is a depth-first walk until terminator is reached. On success, the chain gets the
        // dependees nearest the terminator first.
        foreach (var t in item.m_dependeeList)
        {
            // found it
            if (t.Equals(terminator))
            {
                return true;
            }
            
            // recursive
            var dependee = itemProvider(t);
            if (dependee == null)
            {
                Debug.LogError("dependee = null");
                continue;
            }
            if (CheckIfContains(dependee, chainToCheck, terminator, itemProvider, visited))
            {
                chainToCheck.Add(dependee.m_item);
                return true;
            }
            
        }
        
        return false;
    }
};
