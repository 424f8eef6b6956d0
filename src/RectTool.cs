using ExtensionMethods;
using DrateLix.Builders;
using UnityEngine;
using DrateLix.Utilities;

/// <summary>
/// Lets the user define a rectangle with two left clicks and passes its corners to Apply.
/// UpdateCursor keeps both corners on the cursor, while Update moves only the finish corner. A
/// second left click sets m_needApplyChanges, the next Update calls Apply and sets m_applied, and
/// CheckInput then asks to finish, with Finish clearing the flag.
/// </summary>
public abstract class RectTool: Tool
{
    private bool m_needApplyChanges;

    protected Vector2 m_start;
    protected Vector2 m_finish;
    private UIController m_uiController;
    private bool m_applied;
    
    public RectTool()
    {
        m_uiController = DependencyResolver.Get<UIController>();
    }
    
    public override InputPhase CheckInput()
    {
        // Read as (right press while started) or applied, so a right click after the first corner
        // ends the tool without calling Apply.
        if (m_inputManager.GetMouseButtonDown(1) && started || m_applied)
        {
            return InputPhase.ShouldFinish;
        }

        if (m_inputManager.GetMouseButtonDown(0))
        {
            if (started)
            {
                m_needApplyChanges = true;
                return InputPhase.NoInput;
            }
            return InputPhase.CanStart;
        }
        return InputPhase.NoInput;
    }

    public override void UpdateCursor(bool isOverUI)
    {
        base.UpdateCursor(isOverUI);
        MoveStencyl(worldPosition.ToV2());
    }

    public override void Update(bool isOverUI)
    {
        base.Update(isOverUI);

        // Apply runs here, one frame after CheckInput saw the second click.
        if (m_needApplyChanges)
        {
            Apply(m_start, m_finish);
            m_needApplyChanges = false;
            m_applied = true;
        } else
        {
            MoveEndOfStencyl(worldPosition.ToV2());
        }
    }

    /// <summary>
    /// Lets HideToolTip clear only a tooltip that this tool showed.
    /// </summary>
    private bool m_toolTipShowed = false;

    private void ShowToolTip(ErrorResult errorResult)
    {
        // Over UI, a shown tooltip is hidden instead of updated.
        if (!InputManager.IsOverUI())
        {
            m_toolTipShowed = true;
            m_uiController.ShowToolTip(errorResult.errorDescription, 0f);
        } else
        {
            HideToolTip();
        }
    }

    private void HideToolTip()
    {
        if (m_toolTipShowed)
        {
            m_toolTipShowed = false;
            m_uiController.HideToolTip();
        }
    }

    public override void Finish()
    {
        base.Finish();
        m_applied = false;
    }

    public override void Cancel()
    {
        base.Cancel();
        DependencyResolver.Get<UIController>().DiscardSelectedTopPanelButton();
    }

    protected abstract void Apply(Vector2 start, Vector2 finish);

    private void MoveStartOfStencyl(Vector2 startPosition)
    {
        m_start = startPosition;
    }

    private void MoveEndOfStencyl(Vector2 endPosition)
    {
        m_finish = endPosition;
    }

    private void MoveStencyl(Vector2 position)
    {
        MoveStartOfStencyl(position);
        MoveEndOfStencyl(position);
    }
}
