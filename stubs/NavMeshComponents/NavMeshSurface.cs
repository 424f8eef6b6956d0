// Stand-in for Unity's NavMeshComponents NavMeshSurface. No navigation mesh is built: BuildNavMesh
// does nothing (agents in the engine stand-in do not path-find).
namespace UnityEngine.AI
{
    public class NavMeshSurface : MonoBehaviour
    {
        public void BuildNavMesh() { }
    }
}
