/*
 * Looks up prices by category and item, where the index into each item's price list comes from a
 * selector function. The settings fill a map keyed by item name. Typed views keyed by one or two
 * enums can be built per category from the names, with two-part names split at an underscore.
 * Discounts map the affected items of a category to a discount id and give a percentage
 * coefficient. Only the list of applied discount ids is saved, and loading rebuilds the item
 * mapping from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExtensionMethods;
using Settings;
using DrateLix.Commands;
using DrateLix.Console;
using DrateLix.Utilities;
using UnityEngine;

public class PriceList : ISavable, IConsoleCommandProvider
{
    /// <summary>
    /// Each list holds an item's prices in the order of its settings' price map values, and the
    /// selector's result indexes into it.
    /// </summary>
    private Dictionary<Category, Dictionary<string, List<float>>> m_priceList =
        new Dictionary<Category, Dictionary<string, List<float>>>();

    //for simple id, name resolution
    private Dictionary<Category, object> m_priceList2 =
        new Dictionary<Category, object>();

    /// <summary>
    /// Maps each affected item of a category to the id of its discount. A discount applied later
    /// overwrites an earlier one for the same item.
    /// </summary>
    private Dictionary<Category, Dictionary<string, string>> m_discounts =
        new Dictionary<Category, Dictionary<string, string>>();
    public Dictionary<string, DiscountSettings> discountSettings = new Dictionary<string, DiscountSettings>();

    /// <summary>
    /// A result outside the price list's range makes every lookup return 0.
    /// </summary>
    private Func<int> m_priceSelector;

    /// <summary>
    /// Ids in the order they were applied. This list is what gets saved and restored.
    /// </summary>
    private List<string> m_appliedDiscountList = new List<string>();

    /// <summary>
    /// The settings must not repeat a name within one category, because Dictionary.Add throws on a
    /// duplicate key.
    /// </summary>
    public PriceList(Func<int> priceSelector, List<Settings> settings, Dictionary<string, DiscountSettings> discountSettings)
    {
        m_priceSelector = priceSelector;
        this.discountSettings = discountSettings;
        foreach (var item in settings)
        {
            var category = item.category;
            m_priceList.GetOrCreate(category).Add(item.name, item.m_prices.Values.ToList());
        }
    }

    /// <summary>
    /// Call once per category before using the one-key typed GetCurrentPrice, because a second call
    /// for the same category throws from Add. Names that do not parse as S1 are logged and skipped.
    /// </summary>
    public void SetSelectorForCategory<S1>(Category cat) where S1 : struct
    {
        var typedItems = new Dictionary<S1, List<float>>();
        m_priceList2.Add(cat, typedItems);
        if (m_priceList.TryGetValue(cat, out var namedItems))
        {
            foreach (var namedItem in namedItems)
            {
                var k = namedItem.Key;
                if (!Enum.TryParse<S1>(k, out var res))
                {
                    Debug.LogError($"cannot parse name of{k} for price list category{cat.ToString()}");
                    continue;
                }
                typedItems.Add(res, namedItem.Value);
            }
        }
    }

    /// <summary>
    /// Builds a two-level view for names of the form First_Second, grouping entries that share the
    /// first component.
    /// </summary>
    public void SetSelectorForCategory<S1, S2>(Category cat) where S1 : struct where S2 : struct
    {
        var typedItems = new Dictionary<S1, Dictionary<S2, List<float>>>();
        m_priceList2.Add(cat, typedItems);
        if (m_priceList.TryGetValue(cat, out var namedItems))
        {
            foreach (var namedItem in namedItems)
            {
                var k = namedItem.Key;
                //somewhat a magic number for splitting: name=Name1_Name2
                var splitted = k.Split('_');
                if (splitted.Length != 2)
                {
                    Debug.LogError($"cannot parse id{k} for price list category{cat.ToString()}");
                    continue;
                }
                if (!Enum.TryParse<S1>(splitted[0], out var first))
                {
                    Debug.LogError($"cannot parse first component of{k} for price list category{cat.ToString()}");
                    continue;
                };
                if (!Enum.TryParse<S2>(splitted[1], out var second))
                {
                    Debug.LogError($"cannot parse second component of {k} for price list category{cat.ToString()}");
                    continue;
                };
                typedItems.GetOrCreate(first).Add(second, namedItem.Value);
            }
        }
    }

    /// <summary>
    /// S1 must be the type that was registered for this category. Otherwise the as-cast yields null
    /// before TryGetValue.
    /// </summary>
    public float GetCurrentPrice<S1>(Category cat, S1 s1)
    {
        if (m_priceList2.TryGetValue(cat, out var items))
        {
            if ((items as Dictionary<S1, List<float>>).TryGetValue(s1, out var prices))
            {
                var peakType = m_priceSelector();
                // A selector value outside the price list gives 0, the same as a missing category
                // or item.
                if (peakType >= 0 && peakType < prices.Count)
                {
                    return prices[peakType];
                }
            }
        }
        return 0;
    }

    public float GetCurrentPrice<S1, S2>(Category cat, S1 s1, S2 s2)
    {
        if (m_priceList2.TryGetValue(cat, out var items))
        {
            // S1 and S2 must match the types given to the two-type SetSelectorForCategory for this
            // category.
            if ((items as Dictionary<S1, Dictionary<S2, List<float>>>).TryGetValue(s1, out var secondItems))
            {
                if (secondItems.TryGetValue(s2, out var prices))
                {
                    var peakType = m_priceSelector();
                    if (peakType >= 0 && peakType < prices.Count)
                    {
                        return prices[peakType];
                    }
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Get a price for a commodity. Privides raw price depending on a peak/tarif type. 
    /// </summary>
    /// <param name="cat">price list category</param>
    /// <param name="name">item name</param>
    /// <returns>price without any taxation included</returns>
    public float GetCurrentPrice(Category cat, string name)
    {
        if (m_priceList.TryGetValue(cat, out var items))
        {
            int discount = 0;
            if (items.TryGetValue(name, out var prices))
            {
                var peakType = m_priceSelector();
                if (peakType >= 0 && peakType < prices.Count)
                {
                    return prices[peakType] * (1f - discount / 100f);
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Example: a discount of size 25 gives 0.75, and an item with no discount gives 1.
    /// </summary>
    public float GetDiscountCoefficient(Category cat, string item)
    {
        int discount = GetDiscount(cat, item);
        return 1f - ((float)discount / 100f);
    }

    public int GetDiscount(Category cat, string item)
    {
        if (m_discounts.TryGetValue(cat, out var items))
        {
            if (items.TryGetValue(item, out var discountId))
            {
                if (!discountSettings.TryGetValue(discountId, out var settings))
                {
                    Debug.LogError("couldn't find discount with the name " + discountId);
                    return 0;
                }
                // The discount size is truncated to a whole percent.
                return (int)settings.size;
            }
        }
        return 0;
    }

    /// <summary>
    /// An unknown id is logged and changes nothing, including the applied list.
    /// </summary>
    public void ApplyDiscount(string discountId)
    {
        if (!discountSettings.TryGetValue(discountId, out var settings))
        {
            Debug.LogError($"there is no disscount with a name {discountId}");
            return;
        }
        var dict = m_discounts.GetOrCreate(settings.category);
        foreach (var discountItem in settings.affectedItems)
        {
            dict[discountItem] = discountId;
        }
        m_appliedDiscountList.Add(discountId);
    }

    // SAVABLE INTERFACE
    public string savableName => "PriceList";

    public ISavableBehaviorPolicy behaviorPolicy => ISavableBehaviorPolicy.Default;

    public void Create()
    {
    }

    public GlobalEntity Save()
    {
        // The saved entity holds the applied-id list itself, not a copy.
        return new SavedEntity(this);
    }

    public void Load(GlobalEntity savedEntity)
    {
        (savedEntity as SavedEntity).Apply(this);
    }

    public void Loaded(GlobalEntity savedEntity)
    {
    }

    public void AddConsoleCommands(ConsoleInterpreter interpreter, DrateLix.Commands.CommandManager commandManager)
    {
        interpreter.AddGroup("Prices");

        interpreter.AddCommand("dlist", () =>
        {
            foreach (var item in discountSettings)
            {
                // Applied discounts are marked with V and all others with an underscore.
                Debug.Log($"{(m_appliedDiscountList.Contains(item.Key) ? "V" : "_")} {item.Value}");
            }
        }, "lists all the discounts. applied one are tagged with V");
    }

    // DATA
    [Serializable]
    private class SavedEntity : GlobalEntity
    {
        public List<string> m_appliedDiscounts;

        public SavedEntity(PriceList parent)
        {
            m_appliedDiscounts = parent.m_appliedDiscountList;
        }

        public void Apply(PriceList parent)
        {
            // Rebuilds the item-to-discount map from the saved ids the same way ApplyDiscount
            // does. This relies on discountSettings already being set by the constructor.
            parent.m_appliedDiscountList = m_appliedDiscounts;
            //for every discount, find it in the list and update the applied discount list
            foreach (var discount in m_appliedDiscounts)
            {
                if (parent.discountSettings.TryGetValue(discount, out var discountSettings))
                {
                    var dict = parent.m_discounts.GetOrCreate(discountSettings.category);
                    foreach (var item in discountSettings.affectedItems)
                    {
                        dict[item] = discount;
                    }
                }
                else
                {
                    Debug.LogError("");
                }
            }
        }
    }

    public enum Category
    {
        ServicePerUnit,
        ServiceDelivery,
        Salary,
        Resource,
        LandingFee,
        Loans,
        Price
    }

    /// <summary>
    /// List of items with their corresponding settings. Used solely for loading from the file system.
    /// </summary>
    public class Settings : global::Settings.ISettings
    {
        private static string categoryKey = "Category";
        private static string itemNameKey = "Id";

        /// <summary>
        /// Keys that are not price entries. Every other key in the JSON is treated as a price
        /// index.
        /// </summary>
        private static List<string> keys = new List<string>()
        {
            categoryKey,
            itemNameKey
        };

        public Category category;
        public string name;
        public Dictionary<int, float> m_prices
        {
            get; private set;
        }
        public string keyName => itemNameKey;

        public void LoadFromJson(Dictionary<string, object> dict)
        {
            name = dict.GetString(itemNameKey, "No name resource");

            // The category is parsed ignoring case. A failure is only logged, and the parser's
            // output value is assigned anyway.
            if (!EnumUtils.TryParse<Category>(dict.GetString(categoryKey, "NoCategory"), true, out var cat)) //true to ignore case
            {
                Debug.LogError("failed to parse price category");
            }
            category = cat;
            m_prices = new Dictionary<int, float>();
            foreach (var key in dict.Keys)
            {
                if (!keys.Contains(key))
                {
                    // Example: {"Id":"Water","Category":"Resource","0":1.5,"1":2} gives prices
                    // {0:1.5, 1:2}. A key that is not numeric throws from Convert.ToInt32.
                    m_prices.Add(Convert.ToInt32(key), Convert.ToSingle(dict[key]));
                }
            }
        }

        public Dictionary<string, object> SaveToJson()
        {
            return null;
        }
    }
}
