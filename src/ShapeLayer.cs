/// <summary>
/// Layer bits for human routes, roads and buildings; Default combines all three into 7.
/// </summary>
public enum ShapeLayer
{
    HumanRoute = 1 << 0,
    Road = 1 << 1,
    Buildings = 1 << 2,

    Default = HumanRoute | Road | Buildings
}
