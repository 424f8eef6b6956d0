/*
 * Delivery interval options, either Interval15 or System.
 */
namespace SuppliesManagement
{
    public enum DeliveryIntervalType
    {
        Interval15,
        System
    }
}
