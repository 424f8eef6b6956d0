using UnityEngine;

namespace DrateLix.Builders
{
/// <summary>
/// Objects that lines can snap to. They are added through ILineBuilder.Register and taken out
/// through Unregister, and an object that is not registered is not offered for snapping.
/// </summary>
public interface ISnappedObject
    {
        /// <summary>
        /// Snapping type id
        /// </summary>
        TypeId snappingTypeId { get; }

        /// <summary>
        /// Local snapping size
        /// </summary>
        float objectSize { get; }

        /// <summary>
        /// Snapping
        /// </summary>
        /// <param name="data"></param>
        /// <param name="position"></param>
        /// <param name="isLoading"></param>
        /// <param name="snappedToAngle"></param>
        /// <returns></returns>
        SnapResult TryToSnap( Data data, Vector3 position, bool isLoading = false, bool snappedToAngle = false );

        /// <summary>
        /// Angle counterpart of CheckIntersection; both return an ErrorResult for the given line
        /// data.
        /// </summary>
        ErrorResult CheckAngles(Data data, bool roadStart, bool ignoreSelfData);

        /// <summary>
        /// Method for checking intersection snappings
        /// </summary>
        /// <param name="data"></param>
        /// <param name="startSnapping"></param>
        /// <param name="endSnapping"></param>
        /// <returns></returns>
        ErrorResult CheckIntersection(Data data, SnappingInfo startSnapping, SnappingInfo endSnapping);

        /// <summary>
        /// Decides how this object treats another snapped object during snapping.
        /// </summary>
        IgnoreResult NeedIgnore(ISnappedObject snappedObject);
        
        /// <summary>
        /// Method for equals to angle
        /// </summary>
        /// <param name="startPosition"></param>
        /// <param name="position"></param>
        /// <param name="newPosition"></param>
        /// <returns></returns>
        bool AngleSnapping( Vector3 startPosition, Vector3 position, out Vector3 newPosition );

        /// <summary>
        /// Method for drawing gizmos when snapping
        /// </summary>
        void DrawSnappingGizmo();

        /// <summary>
        /// Method that works when object is snapped
        /// </summary>
        void Snapped( SnappingInfo snappingInfo );
    }
}
