/*
 * Lets the player pick the road grid step from a row of push buttons. The chosen step goes to
 * Global.gridStep, the terrain grid projector and terrain grid setup, and its list index is saved
 * in PlayerPrefs. Start builds a step-to-button map, applies the saved index and hides the panel.
 * Pressed, NextStep, PreviousStep and the IgnoreSnapping key all end in Apply. Global.gridStep
 * must equal the step of some list entry, because the map lookups throw otherwise.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class RoadGridPanel : MonoBehaviour
{
    [SerializeField] private List<SnappingStep> m_pushedButtons;

    private TerrainManager m_terrainManager;

    /// <summary>
    /// Keyed by step value, so two buttons with the same step make ToDictionary throw in Start.
    /// </summary>
    Dictionary<float, SnappingStep> m_buttonsByStep = new Dictionary<float, SnappingStep>();

    public InputManager m_inputManager;

    /// <summary>
    /// Holds the index to restore when IgnoreSnapping is released; -1 means nothing is pending.
    /// </summary>
    private int m_lastIndex = -1;

    private string m_key = "GridStepIndex";
    private int m_defaultIndex = 1;

    private int GetSavedGridStep()
    {
        return PlayerPrefs.GetInt(m_key, m_defaultIndex);
    }

    // Start is called before the first frame update
    public void Start()
    {
        this.m_inputManager = DrateLix.Utilities.DependencyResolver.Get<InputManager>();
        m_terrainManager = DrateLix.Utilities.DependencyResolver.Get<TerrainManager>();

        m_buttonsByStep = m_pushedButtons.ToDictionary(x => x.step, x => x);

        // Uses list index 1 when no index has been saved yet.
        Apply(m_pushedButtons[GetSavedGridStep()]);

        gameObject.SetActive(false);
    }

    public void Pressed(SnappingStep pushButton)
    {
        Apply(pushButton);
    }

    private void Apply(SnappingStep snappingStep)
    {        
        Global.gridStep = snappingStep.step;

        var index = m_pushedButtons.IndexOf(snappingStep);

        PlayerPrefs.SetInt(m_key, index);
        PlayerPrefs.Save();

        foreach (var segment in m_pushedButtons)
        {
            segment.pushButton.pushed = false;
        }

        // The projector covers half the step: step 2.5 gives orthographic size 1.25, while
        // SetupGrid receives the truncated value 2.
        m_terrainManager.gridProjector.orthographicSize = snappingStep.step / 2;
        m_terrainManager.SetupGrid((int)snappingStep.step);

        snappingStep.pushButton.pushed = true;
    }

    public void UpdateInput()
    {
        // Holding the key switches to entry 0 and remembers the current index. Apply also saves
        // index 0, so the key-up branch must restore and save the earlier index again.
        if (this.m_inputManager.GetKeyDown(Classes.Core.Input.Binding.KeyActions.IgnoreSnapping))
        {
            var currentStep = m_buttonsByStep[Global.gridStep];
            m_lastIndex = m_pushedButtons.IndexOf(currentStep);

            Apply(m_pushedButtons[0]);
        }

        if (this.m_inputManager.GetKeyUp(Classes.Core.Input.Binding.KeyActions.IgnoreSnapping) && m_lastIndex >= 0)
        {
            Apply(m_pushedButtons[m_lastIndex]);
            m_lastIndex = -1;
        }
    }

    public void NextStep()
    {
        var currentStep = m_buttonsByStep[Global.gridStep];
        var currentIndex = m_pushedButtons.IndexOf(currentStep);

        // Wraps forward: with 4 entries, index 3 becomes (3 + 1) % 4 = 0.
        var nextStep = m_pushedButtons[(currentIndex + 1) % m_pushedButtons.Count];
        Global.gridStep = nextStep.step;
        Apply(nextStep);
    }

    public void PreviousStep()
    {
        var currentStep = m_buttonsByStep[Global.gridStep];
        var currentIndex = m_pushedButtons.IndexOf(currentStep);

        // Wraps backward: index 0 becomes Count, so Count - 1 selects the last entry.
        if(currentIndex == 0)
        {
            currentIndex = m_pushedButtons.Count;
        }

        var previousStep = m_pushedButtons[currentIndex - 1];
        Global.gridStep = previousStep.step;
        Apply(previousStep);
    }
}
