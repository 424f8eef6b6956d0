using UnityEngine;
using System.Runtime.InteropServices;

public class ProfilerStarter : MonoBehaviour
{
    /// <summary>
    /// Native entry points; the library is loaded only when one is first called.
    /// </summary>
    [DllImport("mono_profiler_mono")]
    private static extern void StartProfiling();

    [DllImport("mono_profiler_mono")]
    private static extern void EndProfilingFrame();
    
    // Start is called before the first frame update
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
    }
}
