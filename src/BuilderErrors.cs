/*
 * Holds the builder tools' validation messages as localized strings. Each is looked up once by key
 * through LocalizationManager when the class's static fields are initialized. Two of them are also
 * wrapped in ready-made ErrorResult instances, so callers can return a shared result instead of
 * building one per check. Because these are plain static initializers, each field keeps whatever
 * text GetLocalized returned at that moment and is not looked up again.
 */
using DrateLix.Builders;

public static class BuilderErrors
{
    public static string NotEnoughMoneyError = LocalizationManager.GetLocalized("NOT_ENOUGH_MONEY_TO_PLACE_THE_ROAD_ERROR");
    /// <summary>
    /// Static initializers run in textual order, so NotEnoughMoneyError is already set here; moving
    /// this line above its string would pass null to the ErrorResult.
    /// </summary>
    public static ErrorResult NotEnoughMoneyErrorResult = new ErrorResult(true, NotEnoughMoneyError);

    public static string OutsideTheWorldBuildingError = LocalizationManager.GetLocalized("CANNOT_PLACE_THE_ROAD_OUTSIDE_OF_AIRPORT_ERROR");
    /// <summary>
    /// Same ordering rule as above: OutsideTheWorldBuildingError must stay declared before this
    /// result that wraps it.
    /// </summary>
    public static ErrorResult OutsideErrorResult = new ErrorResult(true, OutsideTheWorldBuildingError);

    /// <summary>
    /// From here on only raw strings are kept; callers that need an ErrorResult build their own
    /// around them.
    /// </summary>
    public static string PolygonsIntersectionError = LocalizationManager.GetLocalized("POLYGONS_CANNOT_INTERSECT_ERROR");
    public static string TooShortDistanceError = LocalizationManager.GetLocalized("TOO_SHORT_DISTANCE_BETWEEN_START_AND_END_OF_THE_ROAD");
    public static string WallTooCloseToCornerError = LocalizationManager.GetLocalized("WALL_IS_TOO_CLOSE_TO_TERMINAL_CORNER");
    public static string IntersectionWithConnectionPointError = LocalizationManager.GetLocalized("OBJECT_CANNOT_INTERSECTS_WITH_CONNECTION_POINT_ERROR");
    public static string IncompatibleRoadTypesError = LocalizationManager.GetLocalized("INCOMPATIBLE_ROADS_TYPES_ERROR");
    public static string NotEnoughSpaceOnIntersectionError = LocalizationManager.GetLocalized("NOT_ENOUGH_SPACE_ON_INTERSECTION_TO_PLACE_A_NEW_ROAD_ERROR");
    public static string IncompatibleRoadsOnIntersectionError = LocalizationManager.GetLocalized("INCOMPATIBLE_ROADS_ON_INTERSECTION_ERROR");
    public static string IncompatibleCrossingTypeError = LocalizationManager.GetLocalized("INCOMPATIBLE_CROSSING_TYPE_ERROR");
    public static string CrossroadOnIntersectionError = LocalizationManager.GetLocalized("CROSSROAD_CANNOT_BE_ON_INTERSECTION_ERROR");
    public static string WrongCrossroadTypesOnIntersectionError = LocalizationManager.GetLocalized("CROSSROAD_CANNOT_CONTAIN_MORE_THAN_2_TYPES_OF_ROADS_ERROR");
    public static string AngleLimitOnIntersectionError = LocalizationManager.GetLocalized("WRONG_ANGLE_LIMIT_ON_INTERSECTION_ERROR");
    public static string StartFromEmbeddedRoadError = LocalizationManager.GetLocalized("CANNOT_START_ROAD_FROM_EMBEDDED_ROAD_ERROR");
    public static string AngleOnCrossroadError = LocalizationManager.GetLocalized("ANGLE_ON_CROSSROAD_SHOULD_BE_90_DEGREES_ERROR");
    public static string RoadsIntersectionError = LocalizationManager.GetLocalized("ROADS_CANNOT_INTERSECT_ERROR");
    public static string AngleBetweenRoadsError = LocalizationManager.GetLocalized("WRONG_ANGLE_LIMIT_BETWEEN_ROADS_ERROR");
    public static string IntersectionsCannotBeIntersectedError = LocalizationManager.GetLocalized("INTERSECTIONS_CANNOT_BE_INTERSECTED_ERROR");
    public static string IntersectionContainsPointError = LocalizationManager.GetLocalized("INTERSECTION_CONTAINS_START_POINT_ERROR");
    public static string RoadCannotIntersectIntersectionError = LocalizationManager.GetLocalized("ROAD_CANNOT_INTERSECT_INTERSECTION_ERROR");
    /// <summary>
    /// Keys are passed to GetLocalized exactly as written, including ones with a different suffix
    /// such as this one, so a renamed key has to be changed here and in the localization data
    /// together.
    /// </summary>
    public static string WallsIntersectionError = LocalizationManager.GetLocalized("WALLS_CANNOT_INTERSECT_ERROR_STRING");
    public static string CannotChangeRoomDirectionDuringEditingError = LocalizationManager.GetLocalized("CANNOT_CHANGE_ROOM_DIRECTION_DURING_EDITING");
    public static string FirstTwoPointsOfRectToolShouldBeSnappedToTheSameWallError = LocalizationManager.GetLocalized("FIRST_TWO_POINTS_OF_RECT_TOOL_SHOULD_BE_SNAPPED_TO_THE_SAME_WALL");
    /// <summary>
    /// A few field names here drop the Error suffix; they are referenced by these exact names, so
    /// renaming one means updating every use.
    /// </summary>
    public static string CannotBeStartedOnAWallWithAnObjectOnIt = LocalizationManager.GetLocalized("CANNOT_BE_STARTED_ON_A_WALL_WITH_AN_OBJECT_ON_IT");
    public static string CornerHasTwoRoomsError = LocalizationManager.GetLocalized("CORNER_HAS_TWO_ROOMS");
    public static string NewWallWillBeIntersectedWithOthersAfterCornerRemoving = LocalizationManager.GetLocalized("NEW_WALL_WILL_BE_INTERSECTED_WITH_OTHERS_AFTER_CORNER_REMOVING");
    public static string WrongAngleLimitAfterCornerRemoving = LocalizationManager.GetLocalized("WRONG_ANGLE_LIMIT_AFTER_CORNER_REMOVING_ERROR");
}
