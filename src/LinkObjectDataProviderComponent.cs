/*
 * Exposes a building's id, tracking icon group and position, and the midpoint of its first
 * embedded line as the start of a link line.
 */
using DrateLix.Builders;
using DrateLix.Game;
using DrateLix.Utilities;
using UnityEngine;

public class LinkObjectDataProviderComponent : MonoBehaviour
{
    public ulong id { get; set; }
    public TrackingIconGroup trackingIconGroup { get; set; }

    public Vector3 position => transform.position;
    
    private void Start()
    {
        var building = GetComponent<AirfieldBuilding>();
        // The id is 0 when the building has no entity.
        id = (ulong)(building.entity != null ? (long)building.id : 0);

        trackingIconGroup = building.trackingIconGroup;
    }

    public Vector3 linkedLineStartPosition
    {
        get
        {
            EmbeddedLine embeddedLine = GetComponent<EmbeddedLinesController>().embeddedLines[0];
            // Halfway between start and end: (0,0,0) and (4,0,2) give (2,0,1).
            return Vector3.Lerp(embeddedLine.lineStart.position, embeddedLine.lineEnd.position, 0.5f);
        }
    }
}
