/*
 * Shows an immediate-mode debug panel for one object at a time, drawn inside a UI canvas
 * rectangle. Show picks a drawer method for the object's runtime type, or DefaultDrawer if none is
 * found, and stores the object as the single argument. Every OnGUI call then runs that drawer by
 * reflection inside a GUILayout area placed and scaled to the canvas, and can resize the canvas to
 * the size the drawer returns. The service drawers add buttons that open further debug windows
 * through UIController and mostly end by drawing the service's own state table through ShowStates.
 * Awake must run before OnGUI, because it fills the styles, scaler and camera that the drawers
 * use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ServiceDebugWindow : Window
{
    /// <summary>
    /// Shared by all instances. Show asks it for the drawer method marked with DrawerForType that
    /// matches a runtime type; every drawer here returns Vector2.
    /// </summary>
    private static AttributeCollector<DrawerForTypeAttribute> m_collector =
        new AttributeCollector<DrawerForTypeAttribute>(typeof(ServiceDebugWindow), typeof(Vector2));

    [UnityEngine.SerializeField] private GUISkin m_skin;
    [UnityEngine.SerializeField] private RectTransform canvas;
    /// <summary>
    /// When set, the size a drawer returns is written back to the canvas rectangle on Repaint
    /// events.
    /// </summary>
    [UnityEngine.SerializeField] private bool m_shouldFitOnGUI;
    [UnityEngine.SerializeField] private UnityEngine.UI.Image m_icon;
    [UnityEngine.SerializeField] private TMP_Text m_serviceName;
    [UnityEngine.SerializeField] private ServiceVisuals m_serviceVisuals;

    /// <summary>
    /// Holds the same styles as the static fields and is passed to each service's own ShowStates
    /// drawing.
    /// </summary>
    private CustomStyles m_customStyles = new CustomStyles();

    /// <summary>
    /// These static styles are set in Awake, so the last instance to wake decides them for every
    /// user.
    /// </summary>
    public static GUIStyle kLabelStyle;
    public static GUIStyle kButtonStyle;
    public static GUIStyle kLongLabelStyle;
    public static GUIStyle kSmallButtonStyle;
    public static GUIStyle kLabelSelectedStyle;

    private UI.CustomCanvasScaler canvasScaler = null;
    private Vector2 m_scrollPosition;
    /// <summary>
    /// A single argument array reused for every reflective call. Slot 0 holds the object given to
    /// Show until WindowWillBeClosed clears it.
    /// </summary>
    private object[] m_invokeParameters = new object[1];
    private SHCamera m_camera;

    private void Awake()
    {
        canvasScaler = DependencyResolver.Get<ObjectsContainer>().canvasScaler;

        // Looks up a custom style by name in the skin. If the style is missing, it logs an error
        // and returns the given fallback so the drawers still get a usable style.
        GUIStyle findStyle(string styleName, GUIStyle fallBackStyle)
        {
            var style = m_skin.customStyles.FirstOrDefault(x => x.name == styleName);
            if (style == null)
            {
                Debug.LogError($"failed to find custom style with name {styleName} using fallback");
                style = fallBackStyle;
            }

            return style;
        }

        kButtonStyle = m_skin.button;
        kLabelStyle = m_skin.label;
        kLabelSelectedStyle = findStyle("selected_label", m_skin.label);
        kSmallButtonStyle = findStyle("small_button", m_skin.button);
        kLongLabelStyle = findStyle("long_label", m_skin.label);
        this.m_customStyles.kButtonStyle = kButtonStyle;
        this.m_customStyles.kLabelStyle = kLabelStyle;
        this.m_customStyles.kLabelSelectedStyle = kLabelSelectedStyle;
        this.m_customStyles.kSmallButtonStyle = kSmallButtonStyle;
        this.m_customStyles.kLongLabelStyle = kLongLabelStyle;
        this.m_camera = DependencyResolver.Get<SHCamera>();
    }

    /// <summary>
    /// The drawer chosen by Show. While it is null, OnGUI draws only the empty boxed area.
    /// </summary>
    private MethodInfo m_currentMethod;

    /// <summary>
    /// NonPublic is needed because DefaultDrawer and the other drawers are private instance
    /// methods.
    /// </summary>
    private BindingFlags m_methodFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    public void Show(object obj)
    {
        // GetType needs a non-null object, so Show cannot take null.
        var serviceType = obj.GetType();
        m_currentMethod = null;
        m_currentMethod = m_collector.GetDrawer(serviceType);
        if (m_currentMethod == null)
        {
            // The fallback is looked up by name, so renaming DefaultDrawer breaks this path.
            m_currentMethod = GetType().GetMethod("DefaultDrawer", m_methodFlags);
        }

        m_invokeParameters[0] = obj;
    }

    void OnGUI()
    {
        var oldSkin = GUI.skin;
        // Later siblings get a lower depth and so draw on top. For example, with three siblings,
        // index 2 gets depth 1 and index 0 gets depth 3.
        GUI.depth = transform.parent.childCount - transform.GetSiblingIndex();
        GUI.skin = m_skin;

        var size = Vector2.zero;

        // Treats the canvas position as screen pixels and flips Y, because IMGUI counts from the
        // top. For example, y = 100 on a 1080-pixel screen becomes 980.
        var position = new Vector2(canvas.position.x, Screen.height - canvas.position.y);
        // Scales the whole GUI matrix around that corner by the canvas scale factor, so the area
        // lines up with the scaled UI rectangle.
        GUIUtility.ScaleAroundPivot(new Vector2(canvasScaler.scaleFactor, canvasScaler.scaleFactor), position);

        // Cleared every pass. Drawers that set a header fill it again; the others leave it empty.
        m_serviceName.text = string.Empty;

        GUILayout.BeginArea(new Rect(position, canvas.rect.size), m_skin.box);
        if (m_currentMethod != null)
        {
            // The drawer runs once for each IMGUI event, so its layout calls must be the same in
            // Layout and Repaint. The boxed Vector2 result is unboxed here.
            size = (Vector2)m_currentMethod.Invoke(this, m_invokeParameters);
        }

        // Resizing only on Repaint uses the size from the finished layout pass and changes the
        // rectangle once per frame.
        if (m_shouldFitOnGUI && Event.current.type == EventType.Repaint)
        {
            canvas.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.x);
            canvas.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.y);
        }

        GUILayout.EndArea();
        // Restores the previous skin so other OnGUI code is not drawn with this window's skin.
        GUI.skin = oldSkin;
    }

    /// <summary>
    /// Fallback for types with no drawer of their own. It reports a fixed 100 by 100 size.
    /// </summary>
    [DrawerForType]
    private Vector2 DefaultDrawer(object a)
    {
        GUILayout.Label("Not implemented", kLabelStyle);
        GUILayoutUtility.GetLastRect();
        return new Vector2(100, 100);
    }

    [DrawerForType]
    private Vector2 ShowParkingService(ParkingService parking)
    {
        ChangeHeader(parking);
        GUILayout.BeginHorizontal();
        // A null time event is shown as "no timer" instead of a time.
        var timeout = parking.timeEvent != null ? parking.timeEvent.time.ToShortTimeString() : "no timer";
        GUILayout.Label($"timeout: {timeout} soft deadline ? {(parking.passedSoftDeadline ? "true" : "false")}");
        GUILayout.EndHorizontal();
        var rect = new Rect();
        var pos = rect.position + rect.size;
        return ShowStates(parking) + pos;
    }

    [DrawerForType]
    private Vector2 ShowHostingService(HostingService hosting)
    {
        ChangeHeader(hosting);
        GUILayout.BeginHorizontal();
        GUILayout.Label("Execs:", kLabelStyle);
        foreach (var exec in hosting.executors)
        {
            // A null executor name becomes empty button text. Clicking opens a separate debug
            // window for that executor.
            if (GUILayout.Button(exec.name ?? "", kButtonStyle))
            {
                UIController.ShowDebugWindowFor(exec);
            }
        }

        GUILayout.EndHorizontal();
        var rect = new Rect();
        var pos = rect.position + rect.size;
        return ShowStates(hosting) + pos;
    }

    [DrawerForType]
    private Vector2 ShowTransferService(TransferService transfer)
    {
        ChangeHeader(transfer);
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical();
        if (GUILayout.Button("recheck state:"))
        {
            // Lets the tester force the transfer service to check its state again.
            transfer.DebugRecheckState();
        }

        GUILayout.Label("Execs:", kLabelStyle);
        foreach (var exec in transfer.executors)
        {
            if (GUILayout.Button(exec.name ?? "", kButtonStyle))
            {
                UIController.ShowDebugWindowFor(exec);
            }
        }

        GUILayout.EndVertical();
        // Drawn inside the horizontal group, so the state table sits to the right of the button
        // column, and its size becomes the window size.
        var size = ShowStates(transfer);
        GUILayout.EndHorizontal();
        return size;
    }

    [DrawerForType]
    private Vector2 ShowOutboundService(OutboundTerminalService service)
    {
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical();
        var data = service.m_data;
        // TryGetValue leaves a missing counter at 0. The line shows the count still in progress,
        // then started and finished. For example, started 12 and finished 9 gives "  3 ( 12:9  )".
        void ShowCountersForState(string prefix, OutboundTerminalService.PS paxState)
        {
            int started;
            data.startedCounters.TryGetValue(paxState, out started);
            int finished;
            data.finishedCounters.TryGetValue(paxState, out finished);
            GUILayout.Label($"{prefix,10} : {started - finished,3} ({started,3}:{finished,-3})");
        }

        // Fetched once per pass and shared by the Reapply button, the pax button and the created
        // count.
        var paxList =
            DependencyResolver.Get<PassengersManager>().GetEntitiesForFlight(service.m_data.flightId);
        if (GUILayout.Button("Reapply", kButtonStyle))
        {
            foreach (var pax in paxList)
            {
                // Re-initialises each passenger with its current settings.
                pax.InitWithSettings(pax.settings);
            }
        }
        if (GUILayout.Button("checkin"))
        {
            UIController.ShowDebugWindowFor(service.checkinService);
        }

        if (GUILayout.Button("gate"))
        {
            UIController.ShowDebugWindowFor(service.gateService);
        }

        if (GUILayout.Button("bus"))
        {
            UIController.ShowDebugWindowFor(service.m_data.arrivingBus);
        }

        if (GUILayout.Button("pax"))
        {
            UIController.ShowDebugWindowFor(paxList);
        }

        // Compares passengers created so far with the service's total.
        GUILayout.Label($"{"created",10} : {paxList.Count}/{service.totalPassengers}");
        ShowCountersForState("checkin", OutboundTerminalService.PS.CheckIn);

        ShowCountersForState("gate", OutboundTerminalService.PS.Gate);

        // The PS.Die counters are labelled "late".
        ShowCountersForState("late", OutboundTerminalService.PS.Die);

        GUILayout.EndVertical();
        var size = ShowStates(service);
        GUILayout.EndHorizontal();
        return size;
    }

    [DrawerForType]
    private Vector2 ShowPassengerList(List<Passenger.PassengersEntity> list)
    {
        // Width is three small-button widths plus 60. For example, a fixed width of 50 gives 210,
        // and the scroll view asks for at least 230.
        var columnWidth = Mathf.RoundToInt(kSmallButtonStyle.fixedWidth * 3 + 60);
        // The scroll position is shared with the inbound drawer, so switching between these views
        // keeps the last offset.
        m_scrollPosition = GUILayout.BeginScrollView(m_scrollPosition, false, true, GUILayout.MinWidth(columnWidth + 20));
        GUILayout.BeginVertical();
        foreach (var pax in list)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label($"{pax.settings.typeName}", kLabelStyle);
            if (GUILayout.Button("info", kSmallButtonStyle))
            {
                UIController.ShowDebugWindowFor(pax);
            }

            if (GUILayout.Button("go to", kSmallButtonStyle))
            {
                // Moves the camera to the passenger's view object.
                m_camera.GoTo(pax.view.transform.position);
            }

            GUILayout.EndHorizontal();
        }

        GUILayout.EndVertical();
        GUILayout.EndScrollView();

        // The list reports a fixed 200 by 200 size instead of a measured one.
        return new Vector2(200, 200);
    }

    [DrawerForType]
    private Vector2 ShowInboundService(InboundTerminalService service)
    {
        GUILayout.BeginHorizontal(GUILayout.ExpandHeight(true));
        GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
        // Sets its own header instead of calling ChangeHeader: no icon and a fixed title.
        m_icon.sprite = null;
        var passengersManager = DependencyResolver.Get<PassengersManager>();
        m_serviceName.text = "Inbound terminal service";
        if (GUILayout.Button("Gate", kButtonStyle))
        {
            UIController.ShowDebugWindowFor(service.gateService);
        }

        if (GUILayout.Button("Baggage Claim", kButtonStyle))
        {
            UIController.ShowDebugWindowFor(service.baggageClaimService);
        }

        // The bus button appears only while a departing bus exists.
        if (service.m_data.departuringBus != null)
        {
            if (GUILayout.Button("Depart bus", kButtonStyle))
            {
                UIController.ShowDebugWindowFor(service.m_data.departuringBus);
            }
        }
        else
        {
            GUILayout.Label("no bus");
        }

        GUILayout.Label($"all: {service.m_data.all}", kLabelStyle);

        GUILayout.Label($"dead: {service.m_data.dead}", kLabelStyle);

        GUILayout.Label($"left bus: {service.m_data.leftBus}", kLabelStyle);

        GUILayout.Label($"luggage: {service.m_data.luggageTaken}", kLabelStyle);
        if (GUILayout.Button("Reapply", kButtonStyle))
        {
            foreach (var pax in passengersManager.GetPassengersForFlight(service.m_data.flightId))
            {
                pax.entity.InitWithSettings(pax.settings);
            }
        }
        GUILayout.EndVertical();
        var columnWidth = Mathf.RoundToInt(kSmallButtonStyle.fixedWidth * 3 + 60);
        m_scrollPosition = GUILayout.BeginScrollView(m_scrollPosition, false, true, GUILayout.MinWidth(columnWidth + 20));
        GUILayout.BeginVertical();
        // The passenger list is fetched again here, separately from the Reapply loop above.
        foreach (var pax in passengersManager.GetPassengersForFlight(service.m_data.flightId))
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label($"{pax.settings.typeName}", kLabelStyle);
            GUILayout.Label($"{service.GetPassengerState(pax)}", kLabelStyle);
            if (GUILayout.Button("info", kSmallButtonStyle))
            {
                UIController.ShowDebugWindowFor(pax);
            }

            if (GUILayout.Button("go to", kSmallButtonStyle))
            {
                m_camera.GoTo(pax.transform.position);
            }

            if (GUILayout.Button("kill", kSmallButtonStyle))
            {
                // Hands the passenger to the service's Kill method.
                service.Kill(pax);
            }

            GUILayout.EndHorizontal();
        }

        GUILayout.EndVertical();
        GUILayout.EndScrollView();
        // The state table is drawn right of both columns, and its size is returned.
        var size = ShowStates(service);
        GUILayout.EndHorizontal();
        return size;
    }

    [DrawerForType]
    private Vector2 ShowCheckPointsService(CheckPointService service)
    {
        // Header shows no icon, and the name comes from the service's savableName.
        m_icon.sprite = null;
        m_serviceName.text = service.savableName;
        GUILayout.BeginVertical();
        var checkPointsManager = DependencyResolver.Get<CheckPointsManager>();
        var flightDispatcherManager = DependencyResolver.Get<DrateLix.Game.FlightDispatcherManager>();
        // With an invalid checkpoint id, only an empty vertical group is drawn before the states.
        if (GlobalEntity.IsValidId(service.m_checkPointId))
        {
            var load = checkPointsManager.GetLoad(service.m_checkPointId);
            // Copied into a set so each flight in the load can be checked quickly. Flights being
            // worked on now are drawn in the selected label style.
            var currentWork = new HashSet<ulong>(checkPointsManager.GetCurrentWork(service.m_checkPointId));
            foreach (var flight in load)
            {
                var currentStyle = currentWork.Contains(flight) ? kLabelSelectedStyle : kLabelStyle;

                GUILayout.BeginHorizontal();
                // A flight with no dispatcher shows its raw id with a "can't open" tooltip and no
                // button. Otherwise the inbound flight name is shown, with the id as its tooltip.
                if (!flightDispatcherManager.TryGetByFlightDataId(flight, out var dispatcher))
                {
                    GUILayout.Label(new GUIContent(flight.ToString(), "can't open"), kLabelStyle);
                }
                else
                {
                    GUILayout.Label(new GUIContent(dispatcher.timeSlot.inboundFlightData.flightName, flight.ToString()), currentStyle);
                    if (GUILayout.Button("open"))
                    {
                        UIController.ShowDebugWindowFor(dispatcher);
                    }
                }

                GUILayout.EndHorizontal();
            }
        }

        GUILayout.EndVertical();
        return ShowStates(service);
    }

    /// <summary>
    /// Fills the header from the visuals entry for the service name. A null service, or a lookup
    /// that gives no Item, shows "Unknown service" with no icon.
    /// </summary>
    private void ChangeHeader(IAirlinerService service)
    {
        if (service == null)
        {
            m_icon.sprite = null;
            m_serviceName.text = "Unknown service";
        }
        else if (ServiceVisuals.GetVisualsFor(m_serviceVisuals, service.name) is ServiceVisuals.Item visuals)
        {
            m_icon.sprite = visuals.logo2;
            m_serviceName.text = visuals.name;
        }
        else
        {
            m_icon.sprite = null;
            m_serviceName.text = "Unknown service";
        }
    }

    /// <summary>
    /// Hands drawing to the service itself, passing this window's skin and styles. The size it
    /// returns is used by most service drawers as their result.
    /// </summary>
    [DrawerForType]
    private Vector2 ShowStates<T>(StatesWithBlockers<T> service) where T : struct, IComparable, IConvertible
    {
        return service.ShowStates(m_skin, m_customStyles);
    }

    /// <summary>
    /// Always lets the window close.
    /// </summary>
    public override bool ShouldCloseWindow()
    {
        return true;
    }

    public override void WindowStatusChanged(bool isActive)
    {
    }

    public override void WindowWillBeClosed()
    {
        // Drops the reference to the shown object when the window closes.
        m_invokeParameters[0] = null;
    }
}
