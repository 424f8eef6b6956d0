/*
 * Fills an actor info panel with airport-wide operation and landed-slot counts from the
 * OperationalManager, not with data from the clicked actor. ShowInfoForActor stores the actor's
 * linked editor and then refreshes; UpdatePanel reads only the manager.
 */
using UnityEngine;
using UnityEngine.Events;
using TMPro;
using DrateLix.Utilities;
using DrateLix.Game;
using DrateLix.Game.Actions;

public class ATCTowerContentLayout : MonoBehaviour, ObjectWindow.IActorInfoPanel
{
    [SerializeField] private TMP_Text m_baseOperationsAmount;
    [SerializeField] private TMP_Text m_currentOperationsAmount;
    
    [SerializeField] private TMP_Text m_baseSlots;
    [SerializeField] private TMP_Text m_currentSlots;

    private ObjectEditor m_objectEditor;

    OperationalManager m_operationalManager;
    ConstructionManager m_constructionManager;
    /// <summary>
    /// Both managers are resolved once here, so UpdatePanel depends on Awake having run before it
    /// is called.
    /// </summary>
    private void Awake()
    {
        m_constructionManager = DependencyResolver.Get<ConstructionManager>(true);
        m_operationalManager = DependencyResolver.Get<OperationalManager>(true);
    }

    #region IActorInfoPanel implementation

    public ObjectWindow objectWindow
    {
        get;
        set;
    }

    public bool ShouldShowLeftPanel(out float overridenWidth)
    {
        // The width comes back as -1 alongside true; how that value is read is up to ObjectWindow.
        overridenWidth = -1;
        return true;
    }

    public float GetRightPanelWidth()
    {
        return -1;
    }

    public void ShowInfoForActor(Actor actor)
    {
        var parking = actor.GetComponent<ObjectEditorLink>();
        m_objectEditor = parking.objectEditor;
        UpdatePanel();
    }

    public void SubscribeForUpdate()
    {
    }

    public void UnsubscribeFromUpdate()
    {
    }

    public void UpdatePanel()
    {
        var currOps = m_operationalManager.GetCurrentBaseOps();
        // The first label shows maxOps minus effects and the second shows maxOps itself; for
        // example maxOps 20 with effects 5 shows 15 and 20.
        m_baseOperationsAmount.text = (currOps.maxOps - currOps.effects).ToString();
        m_currentOperationsAmount.text = currOps.maxOps.ToString();
        // Landed slots follow the same pattern: maxLanded 8 with landedEffects 2 shows 6 and 8.
        m_baseSlots.text = (currOps.maxLanded - currOps.landedEffects).ToString();
        m_currentSlots.text = currOps.maxLanded.ToString();
    }

    public void ParentWindowActiveStatusChanged(bool active)
    {
    }

    #endregion

}
