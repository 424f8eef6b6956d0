// Stand-ins for engine services that do nothing here: AssetBundle (there are no bundles: LoadFromFile answers null),
// ComputeBuffer (keeps its size and data; no GPU), AI.NavMeshAgent (there is no nav mesh: it keeps its settings and
// walks each frame in a straight line toward its destination at its speed), Profiling (no-op), UnsafeUtility (real pointer helpers), and the few
// otherwise empty Unity namespaces that src imports.
using System;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path) => null;
        public Object LoadAsset(string name) => null;
        public T LoadAsset<T>(string name) where T : Object => null;
        public string[] GetAllAssetNames() => new string[0];
        public string[] GetAllScenePaths() => new string[0];
    }

    public sealed class ComputeBuffer
    {
        Array m_data;

        public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default) { }
        public ComputeBuffer(int count, int stride, ComputeBufferType type) { this.count = count; this.stride = stride; }

        public int count { get; }
        public int stride { get; }
        public void SetData(Array data) => m_data = (Array)data.Clone();
        public void Release() => m_data = null;
    }
}

namespace UnityEngine.AI
{
    public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance, GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance }

    public sealed class NavMeshAgent : Behaviour
    {
        Vector3? m_nextPosition, m_destination;
        bool m_moving;

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public int avoidancePriority { get; set; } = 50;
        public bool autoBraking { get; set; } = true;
        public bool updatePosition { get; set; } = true;
        public bool isStopped { get; set; }
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;

        public Vector3 nextPosition { get => m_nextPosition ?? transform.position; set => m_nextPosition = value; }
        public Vector3 destination { get => m_destination ?? nextPosition; set => m_destination = value; }
        public float remainingDistance => Vector3.Distance(nextPosition, destination);
        // No nav mesh is baked here: an active, enabled agent counts as standing on one.
        public bool isOnNavMesh => isActiveAndEnabled;

        // Drops the destination, so the agent stops where it stands.
        public void ResetPath() => m_destination = null;

        public bool SetDestination(Vector3 target)
        {
            m_destination = target;
            if (!m_moving)
            {
                m_moving = true;
                StandInLoop.afterUpdate += Move;
            }
            return true;
        }

        // Each frame an enabled, unstopped agent goes straight toward its destination at its speed (no nav mesh to path
        // on), moving its transform too when updatePosition is set, until it is there or destroyed.
        void Move()
        {
            if (this && !(isActiveAndEnabled && !isStopped))
            {
                return;
            }
            if (this)
            {
                nextPosition = Vector3.MoveTowards(nextPosition, destination, speed * Time.deltaTime);
                if (updatePosition)
                {
                    transform.position = nextPosition;
                }
            }
            if (!this || nextPosition == destination)
            {
                m_moving = false;
                StandInLoop.afterUpdate -= Move;
            }
        }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler { }
}

namespace Unity.Profiling
{
    public readonly struct ProfilerMarker { }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static class UnsafeUtility
    {
        public static unsafe void* AddressOf<T>(ref T output) where T : struct => System.Runtime.CompilerServices.Unsafe.AsPointer(ref output);
        public static int EnumToInt<T>(T enumValue) where T : struct, IConvertible => enumValue.ToInt32(null);
        public static int SizeOf<T>() where T : struct => System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
    }
}

namespace UnityEngine.Playables
{
    public struct Playable { }
}

namespace UnityEngine.TextCore
{
    public struct GlyphRect { }
}

namespace UnityEngine.UIElements
{
    public class VisualElement { }
}

namespace UnityEngine.Internal
{
    [AttributeUsage(AttributeTargets.Parameter)]
    public class DefaultValueAttribute : Attribute
    {
        public DefaultValueAttribute(string value) { }
    }
}
