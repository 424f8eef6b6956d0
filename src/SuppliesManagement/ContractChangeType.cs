/*
 * Kinds of change a supply contract can undergo.
 */
namespace SuppliesManagement
{
    public enum ContractChangeType
    {
        Signed,
        Cancelled,
        Changed
    }
}
