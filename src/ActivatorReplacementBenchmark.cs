/*
 * Times three ways of building a Lane when m_runTest is ticked in the inspector, logging
 * milliseconds and ticks for each. Each way runs ten thousand times: reflection through
 * Activator.CreateInstance with two Vector3 arguments, a compiled delegate looked up from a static
 * cache on every iteration, and a generic CreateInstance<Lane> extension on Type. The shared
 * static stopwatch is restarted before each loop and stopped after it, so each log shows only its
 * own loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using TrafficSystem;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Vector3 = UnityEngine.Vector3;

public class ActivatorReplacementBenchmark : MonoBehaviour
{
    [SerializeField] private bool m_runTest;
    
    public static Stopwatch sw = new Stopwatch();
    /// <summary>
    /// Cache of compiled constructor pairs keyed by lane type. RunTest clears it before the
    /// compiled pass, so the first lookup's compilation cost is counted inside that timing.
    /// </summary>
    private static IDictionary<Type, TrafficSystemRoad.LaneConstructors> LaneConstructorStore = new Dictionary<Type, TrafficSystemRoad.LaneConstructors>();

    private void Update()
    {
        if (m_runTest)
        {
            RunTest();
            // Clearing the flag makes one tick of the checkbox run the test exactly once.
            m_runTest = false;
        }
    }

    /// <summary>
    /// On a miss this compiles two delegates: one for the two-point constructor and one that also
    /// takes Lane.LaneData. It then stores the pair, so later calls for the same type return the
    /// stored pair without compiling again.
    /// </summary>
    private TrafficSystemRoad.LaneConstructors GetLaneConstructors(Type type)
    {
        TrafficSystemRoad.LaneConstructors item;
        if (LaneConstructorStore.TryGetValue(type, out item))
        {
            return item;
        }

        item = new TrafficSystemRoad.LaneConstructors()
        {
            create = Constructor.Compile<Func<Vector3, Vector3, Lane>>(type),
            load = Constructor.Compile<Func<Vector3, Vector3, Lane.LaneData, Lane>>(type)
        };
        LaneConstructorStore[type] = item;
        return item;
    }

    private void RunTest()
    {
        Type typeOfLane = typeof(Lane);
        var p1 = Vector3.zero;
        var p2 = Vector3.zero + Vector3.forward * 100.0f;
        var rightOffset = Vector3.right * 5;

        sw.Restart();
        for (int i = 0; i < 10000; i++)
        {
            var lane = Activator.CreateInstance(typeOfLane, p1 - rightOffset, p2 - rightOffset) as Lane;
        }
        sw.Stop();
        
        Debug.Log($"Activator: {sw.ElapsedMilliseconds} ms, {sw.ElapsedTicks} ticks");
        
        LaneConstructorStore.Clear();
        sw.Restart();
        for (int i = 0; i < 10000; i++)
        {
            var constructor = GetLaneConstructors(typeOfLane).create;
            var lane = constructor(p1 - rightOffset, p2 - rightOffset);
        }
        sw.Stop();
        
        Debug.Log($"Compiled: {sw.ElapsedMilliseconds} ms, {sw.ElapsedTicks} ticks");

        sw.Restart();
        for (int i = 0; i < 10000; i++)
        {
            // No points are passed here, unlike the two loops above.
            var lane = typeOfLane.CreateInstance<Lane>();
        }
        sw.Stop();
        
        Debug.Log($"CreateInstance<T>: {sw.ElapsedMilliseconds} ms, {sw.ElapsedTicks} ticks");
    }
}
