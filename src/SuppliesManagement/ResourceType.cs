/*
 * Supplied resource kinds, with Unknown as the default value.
 */
namespace SuppliesManagement
{
    public enum ResourceType
    {
        Unknown,
        Fuel,
        Cargo,
        Mail
    }
}
