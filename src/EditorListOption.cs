/// <summary>
/// Bit flags for list options: Default combines ListSize, ListLabel and Buttons into 11,
/// NoElementLabels is 3 and All is 15.
/// </summary>
[System.Flags]
public enum EditorListOption
{
    None = 0,
    ListSize = (1 << 0),
    ListLabel = (1 << 1),
    ElementLabels = (1 << 2),
    Buttons = (1 << 3),
    Default = (ListSize | ListLabel | Buttons),
    NoElementLabels = (ListSize | ListLabel),
    All = (ListSize | ListLabel | ElementLabels | Buttons)
}
