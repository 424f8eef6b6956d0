using UnityEngine;

/// <summary>
/// Plain data component holding edge, pillar and segment indices.
/// </summary>
public class FirstFloorPillar : MonoBehaviour
{
    public int edgeIndex;
    public int pillarIndex;
    public int firstFloorSegmentIndex;
}
