/*
 * Data for a linked object: its id, position, link line start, tracking icon group and job types.
 */
using System.Collections.Generic;
using UnityEngine;

public interface ILinkedObjectDataProvider
{
    ulong id { get; }
    Vector3 position { get; }
    Vector3 linkedLineStartPosition { get; }
    TrackingIconGroup trackingIconGroup { get; }
    List<JobType> jobTypes { get; }
}
