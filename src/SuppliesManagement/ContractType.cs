/*
 * Supply contract kinds, with Unknown as the default value.
 */
namespace SuppliesManagement
{
    public enum ContractType
    {
        Unknown,
        TakeOrPay,
        Flexible,
        Instant,
        Regular,
        Express
    }
}
