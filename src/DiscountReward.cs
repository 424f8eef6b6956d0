/*
 * Reward that applies the discount named in info to the price list, has the UI refresh its
 * displayed prices, and always reports success.
 */
using DrateLix.Utilities;
using UI;

public class DiscountReward : Reward 
{
    public override bool Apply()
    {
        string discountName = m_settings.info;

        DependencyResolver.Get<PriceList>(true).ApplyDiscount(discountName);
        DependencyResolver.Get<UIController>(true).UpdateAllPrices();
        return true;
    }
}
