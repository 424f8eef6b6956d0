/*
 * Hands out runtime copies of state flow graph assets from one ObjectPool per graph id, through
 * static methods backed by a single instance resolved from DependencyResolver on first use. A
 * pool's create function copies a master asset loaded by ResourceLoader and records the id of each
 * copy. PutStateFlowGraph uses that record to return the copy to its own pool, and destroying a
 * copy removes the record.
 */
using System;
using System.Collections.Generic;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.Pool;

public class StateFlowsManager
{
    private static StateFlowsManager m_instance;
    private static StateFlowsManager instance => m_instance ?? (m_instance = DependencyResolver.Get<StateFlowsManager>(true));

    public static StateFlowGraph GetStateFlowGraph(string graphId)
    {
        return instance.GetPool(graphId).Get();
    }

    /// <summary>
    /// The returned PooledObject releases the graph when it is disposed, so it can be used in a
    /// using block.
    /// </summary>
    public static PooledObject<StateFlowGraph> GetStateFlowGraph(string graphId, out StateFlowGraph stateFlowGraph)
    {
        return instance.GetPool(graphId).Get(out stateFlowGraph);
    }

    public static void PutStateFlowGraph(StateFlowGraph flowGraph)
    {
        // The pool is chosen by the graph id the instance was created for, falling back to the
        // graph's type name for instances not created by a pool.
        var name = instance.m_instanceIds.TryGetValue(flowGraph, out var graphId) ? graphId : flowGraph.GetType().Name;
        instance.GetPool(name).Release(flowGraph);
    }

    readonly Dictionary<string, StateFlowGraph> m_masterObjects = new Dictionary<string, StateFlowGraph>();
    readonly Dictionary<string, ObjectPool<StateFlowGraph>> m_graphsCache = new Dictionary<string, ObjectPool<StateFlowGraph>>();
    readonly Dictionary<StateFlowGraph, string> m_instanceIds = new Dictionary<StateFlowGraph, string>();

    ObjectPool<StateFlowGraph> GetPool(string graphId)
    {
        if (!m_graphsCache.TryGetValue(graphId, out var currentPool))
        {
            // There are no get or release callbacks, so a graph comes back in whatever state it
            // was last released in. A collection check is on, and copies released while the pool
            // already holds its maximum of 10000 are destroyed through ActionOnDestroy.
            currentPool = new ObjectPool<StateFlowGraph>(() => CreateFunc(graphId), null, null,
                ActionOnDestroy, true, 10, 10000);
            m_graphsCache[graphId] = currentPool;
        }

        return currentPool;
    }

    StateFlowGraph LoadMasterObject(string graphId)
    {
        return ResourceLoader.Load(graphId) as StateFlowGraph;
    }

    void ActionOnDestroy(StateFlowGraph obj)
    {
        m_instanceIds.Remove(obj);
        UnityEngine.Object.Destroy(obj);
    }

    StateFlowGraph CreateFunc(string graphId)
    {
        // The master asset is taken from m_masterObjects when present and is otherwise loaded by
        // id.
        if (!m_masterObjects.TryGetValue(graphId, out var masterObj))
        {
            masterObj = LoadMasterObject(graphId);
        }

        var instance = masterObj.Copy() as StateFlowGraph;
        // A copy that is not a StateFlowGraph is returned as null and is not recorded.
        if (instance != null)
            m_instanceIds[instance] = graphId;
        return instance;
    }
}
