/*
 * Passenger cabin classes, from Economy at value 0 to FirstClassSuite at value 4.
 */
namespace Settings
{
    public enum PaxServiceClass
    {
        Economy,
        PremiumEconomy,
        Business,
        FirstClass,
        FirstClassSuite
    }
}
