/*
 * Draws an IMGUI debug window for one target object, which Show sets and Hide clears. Each tab
 * pairs a manager type with a fetch function and a drawing callback. ShowPanel runs the callback
 * whose type equals the target's runtime type, and the bottom tab strip swaps the target through
 * UIController for another manager fetched from the dependency resolver. Each tab's scroll,
 * sub-tab and filter state lives in its TabData and survives between frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using SuppliesManagement;
using UI;
using UnityEngine;
using DrateLix.Game;
using Screen = UnityEngine.Screen;

public class DebugPanel : MonoBehaviour
{
    [SerializeField] private GUISkin m_skin;
    [SerializeField] private RectTransform m_parent;
    [SerializeField] private ServiceVisuals m_serviceVisuals;

    private Dictionary<ServiceType, ServiceVisuals.Item> m_visual = new Dictionary<ServiceType, ServiceVisuals.Item>();

    [SerializeField] private float m_width = 300;
    private CustomStyles m_customStyles = new CustomStyles();

    /// <summary>
    /// Per-tab state. targetType decides which tab draws the current target; scroll, selectedTab
    /// and filter keep that tab's IMGUI input from frame to frame.
    /// </summary>
    private class TabData {
        public string      caption;
        public Type        targetType;
        public Func<object> fetchTarget;
        public Action<object> showTarget;

        public Vector2 scroll;
        public int selectedTab;
        public string filter;
    }

    /// <summary>
    /// Wraps typed fetch and show delegates in object-typed ones, so managers of different types
    /// can share one list. The cast to T holds because ShowPanel calls showTarget only when the
    /// target's type equals typeof(T).
    /// </summary>
    private static void AddTab<T>(List<TabData> result, string caption, Func<T> fetch, Action<T, TabData> show)
    {
        var tab = new TabData() {
            caption = caption,
            targetType = typeof(T),
            fetchTarget = () => fetch.Invoke()
        };
        // Set after construction because the lambda captures the tab itself, so the callback can
        // write its own scroll and filter state.
        tab.showTarget = x => show.Invoke((T)x, tab);

        result.Add(tab);
    }

    private void InitTabs()
    {
        // Clearing first keeps repeated calls from duplicating tabs; the order of the adds sets
        // the strip's left-to-right order.
        m_tabs.Clear();
        AddTab(m_tabs, "passengers", () => DependencyResolver.Get<PassengersManager>(true), OnShowPaxes);
        AddTab(m_tabs, "contracts", () => DependencyResolver.Get<ContractsManager>(true), OnShowContracts);
        AddTab(m_tabs, "flights", () => DependencyResolver.Get<FlightDispatcherManager>(true), OnShowFlights);
        AddTab(m_tabs, "checkpoints", () => DependencyResolver.Get<CheckPointsManager>(true), OnShowCheckPoints);
        AddTab(m_tabs, "vehicles", () => DependencyResolver.Get<AirfieldStaffManager>(true), OnShowAirfieldStaff);
    }
    
    private List<TabData> m_tabs = new List<TabData>();

    const float kTabSize = 30f;

    private void Awake()
    {
        // Keys come from parsing each item's name as a ServiceType; Enum.Parse throws on a name
        // that matches no member, and ToDictionary throws on duplicate names.
        m_visual = m_serviceVisuals.m_items.ToDictionary(x => (ServiceType)Enum.Parse(typeof(ServiceType), x.name), x=>x);
        
        if (m_parent == null)
        {
            m_parent = transform.parent as RectTransform;
        }
        
        InitTabs();
        m_customStyles.InitFrom(m_skin);
    }

    public bool isShown => m_show;

    public void Show(object obj)
    {
        // Null is rejected because ShowPanel and ShowTabs call GetType on the target every frame.
        if (obj == null)
        {
            Debug.LogError("can not open panel for a null object");
            return;
        }
        
        m_show = true;
        m_target = obj;
        // References are resolved here, so OnGUI, which draws only after Show, always has the
        // canvas scaler and camera.
        InitReferences();
    }

    public void Hide()
    {
        m_show = false;
        m_target = null;
    }

    private UI.CustomCanvasScaler  m_canvasScaler;
    private SHCamera        m_camera;

    private void InitReferences()
    {
        m_camera = DependencyResolver.Get<SHCamera>(true);
        m_canvasScaler = DependencyResolver.Get<ObjectsContainer>(true).canvasScaler;
    }

    private bool m_show;
    private object m_target;
    
    private void OnGUI()
    {
        if (!m_show)
        {
            return;
        }
        // The skin is saved and restored so other OnGUI code keeps its own skin.
        var save = GUI.skin;
        GUI.skin = m_skin;
        
        // Converts the parent's screen position, which has its origin at the bottom-left, to IMGUI
        // coordinates, which have theirs at the top-left.
        Vector2 position = new Vector2(m_parent.position.x, Screen.height - m_parent.position.y);
        float scale = m_canvasScaler.scaleFactor;

        GUILayout.Window(0, new Rect(position, panelSize), ShowPanel, "Debug Panel");
        
        GUI.skin = save;
    }

    /// <summary>
    /// Width is fixed by m_width and height leaves one tab height free; a 1080-pixel screen gives a
    /// height of 1050.
    /// </summary>
    public Vector2 panelSize =>
        new Vector2(m_width, Screen.height - kTabSize);

    private void ShowPanel(int id)
    {
        GUIStyle closeButtonStyle = m_customStyles.kCloseWindowButton;
        // Places the close button in the top-right corner using the style's fixed size. It hides
        // the panel but keeps m_target.
        if (GUI.Button(new Rect(m_width - closeButtonStyle.fixedWidth, 0, closeButtonStyle.fixedWidth, closeButtonStyle.fixedHeight), new GUIContent(string.Empty, "hide panel"), closeButtonStyle))
        {
            m_show = false;
        }

        Vector2 size = panelSize;
        // Reserves 60 pixels at the bottom for the tab strip, which ShowTabs draws at
        // Screen.height - 60.
        size.y -= 60;
        Rect targetRect = new Rect(0, 0, size.x, size.y);
        
        GUILayout.BeginHorizontal(GUILayout.Height(size.y));
        {
            for (int i = 0; i < m_tabs.Count; i++)
            {
                TabData data = m_tabs[i];
                // Needs an exact type match, so a subclass of a manager type shows no content.
                if (m_target.GetType() == data.targetType)
                {
                    data.showTarget(m_target);
                }
            }
        }
        GUILayout.EndHorizontal();

        ShowTabs(m_tabs, new Rect(0, Screen.height - 60, m_width, 60));
    }
    
    private void ShowTabs(List<TabData> tabs, Rect rect)
    {
        GUI.BeginGroup(rect);
        if (tabs.Count > 0)
        {
            var buttonStyle = m_customStyles.kButtonStyle;
            // Splits the width left after the margins evenly: a 300-wide strip with 8 pixels of
            // horizontal margin and 5 tabs gives 58.4 per tab.
            float width = (rect.width - buttonStyle.margin.horizontal) / tabs.Count;
            var tabRect = new Rect(buttonStyle.margin.left, 0, width, kTabSize);
            for (int i = 0; i < tabs.Count; i++)
            {
                TabData data = tabs[i];
                if (m_target.GetType() == data.targetType)
                {
                    // The tab for the current target is drawn disabled so it can't be clicked
                    // again.
                    GUI.enabled = false;
                    GUI.Button(tabRect, data.caption);
                    GUI.enabled = true;
                }
                else if (GUI.Button(tabRect, data.caption))
                {
                    // Manager instances are fetched lazily on click and shown through
                    // UIController, which replaces the panel's target.
                    UIController.ShowDebugPanel(data.fetchTarget());
                }
                tabRect.x += width;
            }
        }
        else
        {
            GUI.Label(rect, "there should be tabs");
        }
        GUI.EndGroup();
    }

    /// <summary>
    /// The sub-tab picks a checkpoint type. Each row lists the flights the checkpoint manager
    /// reports for that checkpoint; each flight is a button that opens its dispatcher.
    /// </summary>
    private void OnShowCheckPoints(CheckPointsManager cm, TabData data)
    {
        GUILayout.BeginVertical();

        FlightDispatcherManager fdm = DependencyResolver.Get<FlightDispatcherManager>(true);

        void ShowCheckPoint(CheckPoint cp)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(cp.name);
            foreach (var flightId in cm.GetLoad(cp.GetEntityId()))
            {
                if (fdm.TryGetByFlightDataId(flightId, out FlightDispatcher fd))
                {
                    if (GUILayout.Button(fd.timeSlot.inboundFlightData.flightName ?? string.Empty, m_customStyles.kSmallButtonStyle))
                    {
                        UIController.ShowDebugWindowFor(fd);
                    }
                }
                else
                {
                    // Ids with no dispatcher get a label as wide as a small button, so the columns
                    // stay aligned.
                    GUILayout.Label("corrupted", GUILayout.Width(m_customStyles.kSmallButtonStyle.fixedWidth));
                }
            }
            GUILayout.EndHorizontal();
        }

        void ShowList(CheckPoint.Type type, string name)
        {
            GUILayout.Label(name);

            foreach (var cp in cm.GetCheckPoints(type))
            {
                ShowCheckPoint(cp);
            }
        }

        // The sub-tab indices match the switch cases 0 to 3; any other value draws no list.
        data.selectedTab = ShowTabs(data.selectedTab, new[] { "gates", "checkins", "claims", "entrances" });
        switch (data.selectedTab)
        { 
            case 0:
                ShowList(CheckPoint.Type.Gate, "Gates:");
                break;
            case 1:
                ShowList(CheckPoint.Type.CheckIn, "Checkins:");
                break;
            case 2:
                ShowList(CheckPoint.Type.BaggageClaim, "Baggage:");
                break;
            case 3:
                ShowList(CheckPoint.Type.Entrance, "Entrances:");
                break;
        }


        GUILayout.EndVertical();
    }

    private void OnShowContracts(ContractsManager cm, TabData data)
    {
        GUILayout.BeginVertical();
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Reload contract settings"))
        {
            cm.ReloadContracts();
        }
        if (GUILayout.Button("Check schedule"))
        {
            cm.CheckScheduled();
        }
        GUILayout.EndHorizontal();
        data.filter = GUILayout.TextField(data.filter, GUILayout.ExpandWidth(true));

        data.scroll = GUILayout.BeginScrollView(data.scroll);
        List<Contract> list;
        // The filter is a case-sensitive prefix match on contractId.
        if (!string.IsNullOrEmpty(data.filter))
        {
            list = cm.contracts.Where(c => c.contractId.StartsWith(data.filter)).ToList();
        }
        else
        {
            list = cm.contracts;
        }
        const int itemsInList = 16;
        const float kItemHeight = 20f;
        
        // Virtualises the list: for scroll.y 100 and a 20-pixel item height, start is 5. Start is
        // clamped so a full page of 16 still fits, so with 30 contracts it is at most 14.
        int start = (int)(data.scroll.y / kItemHeight);
        start = Mathf.Clamp(start, 0, Mathf.Max(0, list.Count - itemsInList));
        // Spacers before and after the visible rows keep the scroll height at list.Count * 20.
        // With 30 items and start 5 that is 100 + 320 + 180 = 600.
        GUILayout.Space(start * kItemHeight);
        for (int i = start; i < Mathf.Min(list.Count, start + itemsInList); i++)
        {
            Contract c = list[i];
            GUILayout.BeginVertical("box", GUILayout.Height(kItemHeight));
            GUILayout.Label(string.Format("{0} : {1}", c.contractId, c.state));
            GUILayout.EndVertical();
        }
        GUILayout.Space(Mathf.Max(0, (list.Count - start - itemsInList) * kItemHeight));
        GUILayout.EndScrollView();
        GUILayout.EndVertical();
    }

    private void OnShowPaxes(PassengersManager pm, TabData data)
    {
        if (GUILayout.Button("recheck"))
        {
            var fdm = DependencyResolver.Get<FlightDispatcherManager>(true);
            // Logs an error when the manager reports a passenger in more than one list.
            if (!pm.ArePassengersAreInOnlyOneList())
            {
                Debug.LogError("There are some duplicates");
            }
        }
        
        if (GUILayout.Button("remove old paxes"))
        {
            pm.DebugRemoveOldPassengers();
        }

        // The per-type counts are drawn only when need statistics exist.
        if (pm.needStats != null)
        {
            foreach (var kvp in pm.needStats)
            {
                // The key is right-aligned to 15 characters, and each number uses the 00.00 format
                // padded to 5, so the rows line up as columns.
                GUILayout.Label($"{kvp.Key,15}: {kvp.Value.tres,4} ({kvp.Value.min,5:00.00}-{kvp.Value.avg,5:00.00}-{kvp.Value.max,5:00.00}) ({kvp.Value.speedMin,5:00.00}-{kvp.Value.speedAvg,5:00.00}-{kvp.Value.speedMax,5:00.00}) ");
            }
            
            foreach (var kvp in pm.types)
            {
                GUILayout.Label($"{kvp.Key,15}: {kvp.Value,5}");
            }
        }
    }

    private void OnShowFlights(FlightDispatcherManager fds, TabData data)
    {
        var buttonStyle = m_customStyles.kButtonStyle;
        var cellSize = new Vector2(24, 20) + new Vector2(buttonStyle.margin.horizontal, buttonStyle.margin.vertical) + new Vector2(buttonStyle.padding.horizontal, buttonStyle.padding.vertical);
        
        GUILayout.BeginVertical();
        if (GUILayout.Button("Release all"))
        {
            fds.ReleaseAll();
        }
        data.filter = GUILayout.TextField(data.filter, GUILayout.ExpandWidth(true));
        data.scroll = GUILayout.BeginScrollView(data.scroll);
        GUILayout.BeginVertical();
        ServicesManager.GetVisibleServicesList();
        foreach (var fd in fds.GetList())
        {
            // Matches the filter as a substring of the lowercased outbound flight name.
            if (string.IsNullOrEmpty(data.filter) || fd.timeSlot.outboundFlightData.flightName.ToLower().Contains(data.filter))
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(fd.timeSlot.outboundFlightData.flightName, m_customStyles.kLabelStyle, GUILayout.Width(55));
                if (GUILayout.Button("O.L.E.G.", m_customStyles.kMediumButtonStyle))
                {
                    UIController.ShowDebugWindowFor(fd);
                }
                AirlinerParking ap = fd.timeSlot.airlinerParking;
                if (ap == null)
                {
                    // Draws a disabled "no ramp" placeholder to keep the row layout, then restores
                    // the previous GUI.enabled.
                    bool saveEnabled = GUI.enabled;
                    GUI.enabled = false;
                    GUILayout.Button("no ramp", m_customStyles.kMediumButtonStyle);
                    GUI.enabled = saveEnabled;
                }
                else if (GUILayout.Button(new GUIContent(string.Format("ramp #{0}", ap.number), "open ramp"), m_customStyles.kMediumButtonStyle))
                {
                    UIController.ShowDebugWindowFor(ap);
                }
                GUILayout.Label(fd.timeSlot.outboundFlightData.ShortString(), m_customStyles.kLabelStyle, GUILayout.Width(85));
                GUILayout.Label(fd.entity.state.ToString(), m_customStyles.kLabelStyle);
                GUILayout.EndHorizontal();
            }
        }
        GUILayout.EndVertical();
        GUILayout.EndScrollView();
        GUILayout.EndVertical();
    }

    /// <summary>
    /// Returns the index of the button clicked this frame, or current if none was clicked; the
    /// current tab's button is disabled.
    /// </summary>
    private int ShowTabs(int current, string[] tabNames)
    {
        var selectedTab = current;
        GUILayout.BeginHorizontal();
        for (int i = 0; i < tabNames.Length; i++)
        {
            var save = GUI.enabled;
            GUI.enabled = i != current;
            if (GUILayout.Button(tabNames[i]))
            {
                selectedTab = i;
            }

            GUI.enabled = save;
        }
        GUILayout.EndHorizontal();
        return selectedTab;
    }

    /// <summary>
    /// Tab 0 lists this manager's staff and tab 1 the supply staff of the resource contract
    /// manager. Rows alternate background colours, and the original background colour is restored
    /// afterwards.
    /// </summary>
    private void OnShowAirfieldStaff(AirfieldStaffManager manager, TabData data)
    {
        GUILayout.BeginVertical();
        data.selectedTab = ShowTabs(data.selectedTab, new[] { "Staff", "External" });
        data.filter = GUILayout.TextField(data.filter);

        data.scroll = GUILayout.BeginScrollView(data.scroll, GUILayout.ExpandHeight(false));
        GUILayout.BeginVertical();
        Color firstBg = new Color(0.95f, 0.97f, 0.95f);
        Color secondBg = Color.white;
        float third = panelSize.x / 3;
        float rowHeight = 20;
        Color save = GUI.backgroundColor;
        int i = 1;

        void ShowVehicle(AirfieldStaff veh)
        {
            // i is shared with the enclosing method and flips on each shown row, so filtered lists
            // still alternate.
            if (i == 1) 
            {
                GUI.backgroundColor = firstBg;
                i = 0;
            } 
            else
            {
                GUI.backgroundColor = secondBg;
                i = 1;
            }
            GUILayout.BeginHorizontal();
            // Width 15 right-aligns the name within at least 15 characters.
            GUILayout.Label(string.Format("{0,15:15}", veh.name), GUILayout.Height(rowHeight), GUILayout.MaxWidth(third));
            // Shows activity only when the vehicle has a current action.
            GUILayout.Label(string.Format("{0,15:15}", veh.currentAction == null ? "no action" : veh.activity), GUILayout.Height(rowHeight), GUILayout.MaxWidth(third));
            if (GUILayout.Button("go to", m_customStyles.kSmallButtonStyle))
            {
                // m_camera comes from InitReferences, which Show runs before any drawing.
                m_camera.GoTo(veh.transform.position);
            }
            if (GUILayout.Button("open", m_customStyles.kSmallButtonStyle))
            {
                UIController.ShowDebugWindowFor(veh);
            }
            GUILayout.EndHorizontal();
        }

        List<AirfieldStaff> physical;
        if (data.selectedTab == 0)
        {
            physical = manager.objects;
        }
        else
        {
            physical = DependencyResolver.Get<ResourceContractManager>(true).supplyStaffManager.objects;
        }
        if (!string.IsNullOrEmpty(data.filter))
        {
            // A numeric filter also matches entity ids exactly: "42" shows names containing "42"
            // plus the vehicle whose entityId is 42.
            bool checkEntityId = ulong.TryParse(data.filter, out var entityId);
            foreach (var veh in physical)
            {
                if (veh.name.Contains(data.filter) || (checkEntityId && veh.entityId == entityId))
                {
                    ShowVehicle(veh);
                }
            }
        }
        else
        {
            physical.ForEach(ShowVehicle);
        }
        GUI.backgroundColor = save;
        GUILayout.EndVertical();
        GUILayout.EndScrollView();
        GUILayout.EndVertical();
    }
}
