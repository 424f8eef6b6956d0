/// <summary>
/// Supplies the caption and message text for a deletion prompt.
/// </summary>
public interface IDeletionPromptProvider
{
    string GetPromptCaption();
    string GetPromptMessage();
}
