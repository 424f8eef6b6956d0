/// <summary>
/// Exposes an entity's ulong id.
/// </summary>
public interface IEntityProvider
{
    ulong GetEntityId();
}
