using UnityEngine;

/// <summary>
/// Scene-view clicks on child objects select this object instead.
/// </summary>
[SelectionBase]
public class TreeSelector : MonoBehaviour
{
    // Use this for initialization
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
