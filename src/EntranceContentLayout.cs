/*
 * Shows an entrance's counter and the current passenger count, refreshed every frame while an
 * entrance is set. It serves both the facility window and the object window. ShowInfoForActor
 * stores the actor, and UnsubscribeFromUpdate clears it, which stops the per-frame refresh.
 */
using DrateLix.Game.Buildings;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;

public class EntranceContentLayout : MonoBehaviour, FacilityWindow.IFacilityInfoPanel, ObjectWindow.IActorInfoPanel
{
    public string headerTitle => m_headerTitle;
    public Sprite headerSprite => m_headerSprite;
    public ObjectWindow objectWindow { get; set; }

    [SerializeField]
    private string m_headerTitle = "ENTRANCE";

    [SerializeField]
    private TMP_Text m_paxNow;
    [SerializeField]
    private TMP_Text m_paxToday;

    private Entrance m_entrance;

    [SerializeField]
    private Sprite m_headerSprite;

    public void SetAppearProgress(float progress)
    {
        
    }

    public void ShowInfoForActor(Actor actor, int facilityIndex)
    {
        // A non-Entrance actor leaves the field null, so Update writes nothing.
        m_entrance = actor as Entrance;
    }

    private void Update()
    {
        if (m_entrance != null)
        {
            m_paxToday.text = m_entrance.entity.counter.ToString();
            var pm = DependencyResolver.Get<PassengersManager>();
            m_paxNow.text = pm.passengerCount.ToString();
        }
    }

    public bool ShouldShowLeftPanel(out float overridenWidth)
    {
        overridenWidth = -1;
        // Asks for the left panel without overriding its width.
        return true;
    }

    public float GetRightPanelWidth()
    {
        // -1 gives no fixed right panel width.
        return -1;
    }

    #region iface_impl

    public void ShowInfoForActor(Actor actor)
    {
        m_entrance = actor as Entrance;
        UpdatePanel();
    }

    public void SubscribeForUpdate()
    {

    }

    public void UnsubscribeFromUpdate()
    {
        m_entrance = null;
    }

    public void UpdatePanel()
    {
    }

    #endregion

    public void ParentWindowActiveStatusChanged(bool active)
    {
    }
}
