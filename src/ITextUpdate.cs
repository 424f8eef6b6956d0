/*
 * Single-method interface exposing TryUpdate for text elements.
 */
using DG.Tweening;

public interface ITextUpdate
{
    void TryUpdate();
}
