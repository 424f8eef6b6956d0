/*
 * Turns the finance expense and income categories into localized UI labels, giving each enum value
 * its own localization key.
 */
using UnityEngine;

public static class FinanceManagerExtensions
{
	/// <summary>
	/// Each of the eleven named expense categories has its own key; the Loans category here is the
	/// spending side of a loan.
	/// </summary>
	public static string GetUIString(this FinanceManager.ExpenceCategory expenseCategory)
	{
		switch (expenseCategory)
		{
			case FinanceManager.ExpenceCategory.Construction: return LocalizationManager.GetLocalized("EXPENSE_CATEGORY_CONSTRUCTION");
			case FinanceManager.ExpenceCategory.Roads: return LocalizationManager.GetLocalized("EXPENSE_CATEGORY_ROADS");
			case FinanceManager.ExpenceCategory.TaxiWay: return LocalizationManager.GetLocalized("EXPENSE_CATEGORY_TAXIWAY");
			case FinanceManager.ExpenceCategory.Vehicles: return LocalizationManager.GetLocalized("EXPENSE_CATEGORY_VEHICLES");
			case FinanceManager.ExpenceCategory.Staff: return LocalizationManager.GetLocalized("EXPENSE_CATEGORY_STAFF");
			case FinanceManager.ExpenceCategory.Buildings: return LocalizationManager.GetLocalized("EXPENSE_CATEGORY_BUILDINGS");
			case FinanceManager.ExpenceCategory.TerminalObjects: return LocalizationManager.GetLocalized("EXPENSE_CATEGORY_TERMINALOBJECTS");
			case FinanceManager.ExpenceCategory.Penalties: return LocalizationManager.GetLocalized("EXPENSE_CATEGORY_PENALTIES");
			case FinanceManager.ExpenceCategory.ResourceSupply: return LocalizationManager.GetLocalized("EXPENSE_CATEGORY_RESOURCESUPPLY");
			case FinanceManager.ExpenceCategory.Boosts: return LocalizationManager.GetLocalized("EXPENSE_CATEGORY_BOOSTS");
			case FinanceManager.ExpenceCategory.Loans: return LocalizationManager.GetLocalized("EXPENSE_CATEGORY_LOANS");
			// Any value without a case gets this literal text, which is not localized, so a newly
			// added category shows as "Unknown" until it gets a case.
			default: return "Unknown";
		}
	}
	
	/// <summary>
	/// Covers the five income categories; Loans also exists here because signing a loan is booked
	/// as income.
	/// </summary>
	public static string GetUIString(this FinanceManager.IncomeCategory incomeCategory)
	{
		switch (incomeCategory)
		{
			case FinanceManager.IncomeCategory.ContractSign: return LocalizationManager.GetLocalized("INCOME_CATEGORY_CONTRACTSIGN");
			case FinanceManager.IncomeCategory.AirplanesHandling: return LocalizationManager.GetLocalized("INCOME_CATEGORY_AIRPLANESHANDLING");
			case FinanceManager.IncomeCategory.Commercial: return LocalizationManager.GetLocalized("INCOME_CATEGORY_COMMERCIAL");
			case FinanceManager.IncomeCategory.MissionReward: return LocalizationManager.GetLocalized("INCOME_CATEGORY_MISSIONREWARD");
			case FinanceManager.IncomeCategory.Loans: return LocalizationManager.GetLocalized("INCOME_CATEGORY_LOANS");
			default: return "Unknown";
		}
	}
}
