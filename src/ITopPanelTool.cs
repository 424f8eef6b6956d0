/// <summary>
/// Supplies the tooltip text and the price for a named top panel item.
/// </summary>
public interface ITopPanelTool
{
    string GetToolTipFor(string itemName);

    float GetPriceFor(string itemName);
}
