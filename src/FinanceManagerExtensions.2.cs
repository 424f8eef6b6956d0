/// <summary>
/// Maps each expense category to its localization key and returns the localized text. WithdrawFunds
/// uses this as the category label it sends to observers. Every current ExpenceCategory member has
/// a case; a value outside them leaves the key null, and that null is passed to the localizer.
/// </summary>
public static class FinanceManagerExtensions
    {
    public static string GetUIString(this FinanceManager.ExpenceCategory expenseCategory)
    {
        string uiStringID = null;

        switch (expenseCategory)
        {
            case FinanceManager.ExpenceCategory.Construction:
                uiStringID = "EXPENSE_CATEGORIES_CONSTRUCTION";
                break;
            case FinanceManager.ExpenceCategory.Roads:
                uiStringID = "EXPENSE_CATEGORIES_ROADS";
                break;
            case FinanceManager.ExpenceCategory.TaxiWay:
                uiStringID = "EXPENSE_CATEGORIES_TAXIWAY";
                break;
            case FinanceManager.ExpenceCategory.Vehicles:
                uiStringID = "EXPENSE_CATEGORIES_VEHICLES";
                break;
            case FinanceManager.ExpenceCategory.Staff:
                uiStringID = "EXPENSE_CATEGORIES_STAFF";
                break;
            case FinanceManager.ExpenceCategory.Buildings:
                uiStringID = "EXPENSE_CATEGORIES_BUILDINGS";
                break;
            case FinanceManager.ExpenceCategory.TerminalObjects:
                uiStringID = "EXPENSE_CATEGORIES_TERMINALOBJECTS";
                break;
            case FinanceManager.ExpenceCategory.Penalties:
                uiStringID = "EXPENSE_CATEGORIES_PENALTIES";
                break;
            case FinanceManager.ExpenceCategory.ResourceSupply:
                uiStringID = "EXPENSE_CATEGORIES_RESOURCESUPPLY";
                break;
            case FinanceManager.ExpenceCategory.Boosts:
                uiStringID = "EXPENSE_CATEGORIES_BOOSTS";
                break;
            case FinanceManager.ExpenceCategory.Loans:
                uiStringID = "EXPENSE_CATEGORIES_LOANS";
                break;
            default:
                break;
        }

        // A member added to ExpenceCategory needs its own case above, or it reaches this call with
        // a null key.
        return LocalizationManager.GetLocalized(uiStringID);
    }

}
