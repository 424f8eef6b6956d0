/*
 * Keeps a stack of open UI windows. Windows are taken from a cache of named instances or created
 * from named prefabs, and each is parented into a container chosen by its type. m_activeWindows is
 * ordered top first, and index 0 is the selected window; AddWindow, MoveFromTo and RemoveWindow
 * keep selection and sibling order in step with it. Windows enter through GetWindowWithName plus
 * AddWindow and leave through RemoveWindow, which AddWindow hands to each window in StartShow.
 * After a window is opened or raised, the next MouseDown call does nothing except clear a flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExtensionMethods;
using UnityEngine;
using Random = System.Random;
using Object = UnityEngine.Object;
using Vector2 = UnityEngine.Vector2;

public class WindowManager
{
    /// <summary>
    /// Each type maps to a container in m_windowContainers. CloseAllUnpinnedWindows spares
    /// Fullscreen and System windows unless closeAll is set. HasActiveWindowOpened counts only
    /// Fullscreen or Modal windows on top.
    /// </summary>
    public enum Type
    {
        Notification,
        Modal,
        Fullscreen,
        System,
        Internal,
    }
    
    /// <summary>
    /// StartShow is handed RemoveWindow when AddWindow adds the window, and null when ClearWindows
    /// shuts everything down.
    /// </summary>
    public interface IWindow
    {
        string windowName { get; set; }
        bool isPinned { get; set; }
        Type type { get; }
        void Select();
        void TryClose(bool force = false);
        void Deselect();
        void StartShow(Action<string, GameObject> onClose);
        RectTransform GetRect();
    }

    /// <summary>
    /// CloseNotificationWindow uses IsShowingFor to pick, among the active instances of a name, the
    /// ones tied to an entity id.
    /// </summary>
    public interface INotificationWindow
    {
        bool IsShowingFor(ulong entityId);
        void ShowNotificationWindowFor(GlobalEntity entity);
    }

    /// <summary>
    /// Keys are window names; the dictionary is built from the NamedPrefabsList in the constructor.
    /// </summary>
    private Dictionary<string, GameObject> m_windowPrefabs = new Dictionary<string, GameObject>();
    private List<GameObject> m_activeWindows = new List<GameObject>();
    /// <summary>
    /// Named instances of windows. GetAllActive returns the ones being shown. When HideGameObject
    /// returns false, ClearWindows destroys the window instead.
    /// </summary>
    private NamedGameObjectsCache m_windowCache;
    /// <summary>
    /// The first value also hosts the cache and newly instantiated windows. Every type a window
    /// reports must have an entry here, or the indexers in GetWindowWithName, AddWindow and
    /// MoveFromTo throw.
    /// </summary>
    Dictionary<Type, RectTransform> m_windowContainers;

    /// <summary>
    /// Without a given cache, one is created on a new GameObject whose RectTransform stretches to
    /// its parent. Either way, the cache is set up, parented to the first container and
    /// deactivated. windowContainers must not be empty, since First() throws otherwise.
    /// </summary>
    public WindowManager(Dictionary<Type, RectTransform> windowContainers, NamedPrefabsList prefabListRaw, NamedGameObjectsCache windowCache, bool multiWindows = true)
    {
        m_windowContainers = windowContainers;
        if (windowCache == null)
        {
            m_windowCache = new GameObject().AddComponent<NamedGameObjectsCache>();
            var rect = m_windowCache.gameObject.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        } 
        else
        {
            m_windowCache = windowCache;
        }

        m_windowCache.SetupCache();
        m_windowCache.transform.SetParent(m_windowContainers.Values.First());
        m_windowCache.gameObject.SetActive(false);
        m_windowPrefabs = NamedPrefabsList.CreatePrefabDict(prefabListRaw);
        
        m_multiWindowsSupport = multiWindows;
    }
    
    /// <summary>
    /// Only the top window is asked to close. The result is true whenever any window was open,
    /// whether or not TryClose actually removes it.
    /// </summary>
    public bool CloseTopMost()
    {
        var atLeastOneWindowClosed = m_activeWindows.Count > 0;
        if (atLeastOneWindowClosed)
        {
            ExecuteIfIWindow(m_activeWindows[0], w=>w.TryClose());
        }

        return atLeastOneWindowClosed;
    }

    public void MouseDown(Vector2 mousePosition, bool wasPressed)
    {
        // A release, or the first press after a window was introduced, only clears the flag, so
        // that click never reorders the stack.
        if (!wasPressed || m_newWindowIntroduced)
        {
            m_newWindowIntroduced = false;
            return;
        }
            

        GameObject pressedWindow = null;
        // The scan runs in stack order, so when windows overlap the one highest in the stack wins.
        foreach (var window in m_activeWindows)
        {
            var hasClicked = false;
            ExecuteIfIWindow(window, w =>
            {
                Vector2 localPosition;
                // A null camera converts the point as screen-space overlay coordinates.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    w.GetRect(),
                    mousePosition,
                    null,
                    out localPosition);
                hasClicked = w.GetRect().rect.Contains(localPosition);
            });
            
            if (hasClicked)
            {
                pressedWindow = window;
                break;
            } 
        }
        
        if (pressedWindow != null)
            MoveOnTop(pressedWindow);
    }

    bool m_multiWindowsSupport = true;
    
    /// <summary>
    /// Force-closes every active window, then returns it to the cache or destroys it. Names in
    /// m_alwaysDestroy, and windows the cache declines to hide, are destroyed. Both object maps are
    /// emptied first.
    /// </summary>
    public void ClearWindows()
    {
        m_window2Object.Clear();
        m_object2Window.Clear();
        
        List<GameObject> toDestroy = new List<GameObject>();
        if (m_activeWindows != null)
        {
            for (int i = 0; i < m_activeWindows.Count; i++)
            {
                var window = m_activeWindows[i];
                var iWindow = window.GetComponent<IWindow>();
                // Each window is given a null close callback before the forced close. The list
                // itself is emptied once after the loop rather than window by window.
                iWindow.StartShow(null);
                iWindow.TryClose(true);
                if (m_alwaysDestroy.Contains(iWindow.windowName))
                {
                    toDestroy.Add(window);
                    continue;
                }
                
                if (!m_windowCache.HideGameObject(window))
                {
                    toDestroy.Add(window);
                }
            }
            m_activeWindows.Clear();
        }

        // The always-destroy names are dropped from the cache because those instances are
        // destroyed just below.
        m_windowCache.Forget(m_alwaysDestroy.ToList());
        for (int i = 0; i < toDestroy.Count; i++)
        {
            UnityEngine.Object.Destroy(toDestroy[i]);
        }
    }

    /// <summary>
    /// Closes every active window with this name. The index does not move after TryClose, because
    /// the loop expects the closed window to leave m_activeWindows through RemoveWindow, which
    /// shifts the next window into the same slot.
    /// </summary>
    public void CloseWindowWithName(string windowName, bool force)
    {
        if (m_activeWindows != null)
        {
            int count = 0;
            while (count < m_activeWindows.Count)
            {
                IWindow window = m_activeWindows[count].GetComponent<IWindow>();
                if (window.windowName != windowName)
                {
                    ++count;
                    continue;
                }
                window.TryClose(force);
            }
        }
    }
    
    /// <summary>
    /// Set by every path that opens or raises a window. Cleared by the next MouseDown call, whether
    /// press or release.
    /// </summary>
    bool m_newWindowIntroduced;

    Rect m_lastWindowRect;
    /// <summary>
    /// Remembers the anchored position of the last window of one type, so a new window of that type
    /// opens at the same place. A default-constructed instance applies nothing until CopyFrom runs.
    /// </summary>
    public class WindowPosition
    {
        Rect m_rect;
        Vector2 m_position;

        bool isValid = false;
        public WindowPosition()
        {
            isValid = false;
            m_position = new Vector2(0, 0);
        }
        
        public WindowPosition(IWindow window)
        {
            CopyFrom(window);
        }
        
        /// <summary>
        /// Only the anchored position is written, and the window's transform must be a
        /// RectTransform.
        /// </summary>
        public void Apply(IWindow window)
        {
            if (!isValid) return;
            
            var unityWindow = window as Component;
            if (unityWindow != null)
            {
                var rectTransform = unityWindow.transform as RectTransform;
                rectTransform.anchoredPosition = m_position;
            }
        }

        public void Offset()
        {
        }
        
        /// <summary>
        /// Passing null still marks the position valid, at zero. A window with no same-type
        /// predecessor therefore opens at anchored (0,0).
        /// </summary>
        public void CopyFrom(IWindow window)
        {
            isValid = true;
            var unityWindow = window as Component;
            if (unityWindow != null)
            {
                var rectTransform = unityWindow.transform as RectTransform;
                m_rect = rectTransform.rect;
                m_position = rectTransform.anchoredPosition;
            }
            else
            {
                m_position = Vector2.zero;
            }
        }
    }
    
    /// <summary>
    /// One entry per window type, filled in AddWindow the first time that type is added.
    /// </summary>
    Dictionary<Type, WindowPosition> m_positions = new Dictionary<Type, WindowPosition>();

    /// <summary>
    /// Records where TemporaryMoveOnTop found a window so that MoveBack can put it back. A real
    /// index moves the window from the top back to that slot: a window raised from index 2 returns
    /// to 2. -1 means the window was newly opened, so it is removed instead.
    /// </summary>
    public class WindowOrder
    {
        readonly string m_name;
        readonly int m_index;

        public WindowOrder(GameObject window, string name, int index)
        {
            m_name = name;
            m_index = index;
        }

        public void Apply(WindowManager controller, GameObject window)
        {
            if (m_index != -1)
            {
                controller.MoveFromTo(window, 0, m_index);
            }
            else
            {
                controller.RemoveWindow(m_name, window);
            }
        }
    }

    public class MoveOnTopData
    {
        public WindowOrder order;
        public GameObject window;
        /// <summary>
        /// Holds the Internal container's former sibling index when a fullscreen window was raised;
        /// otherwise stays -1.
        /// </summary>
        public int internalIndex = -1;
    }
    
    /// <summary>
    /// Names that ClearWindows destroys instead of returning to the cache.
    /// </summary>
    HashSet<string> m_alwaysDestroy = new HashSet<string>(){"ScheduleWindow"};


    /// <summary>
    /// Raises the first active window of this name, or opens it without closing others if none is
    /// active, and returns what MoveBack needs. For a fullscreen window, the Internal container
    /// goes to sibling index 0, which draws it behind its siblings, and its old index is saved.
    /// </summary>
    public MoveOnTopData TemporaryMoveOnTop(string name)
    {
        var windows = m_windowCache.GetAllActive(name);
        GameObject window = null;
        MoveOnTopData result = new MoveOnTopData();
        if (windows.Count > 0)
        {
            window = windows[0];
            result.order = new WindowOrder(window, name, MoveOnTop(window));
            result.window = window;
        }
        else
        {
            window = ToggleSpecialWindowWithName(name, false, true);
            result.order = new WindowOrder(window, name, -1);
            result.window = window;
        }

        var iWindow = window.GetComponent<IWindow>();
        if (iWindow != null && iWindow.type == WindowManager.Type.Fullscreen
                            && m_windowContainers.TryGetValue(WindowManager.Type.Internal, out var internalContainer))
        {
            result.internalIndex = internalContainer.GetSiblingIndex();
            internalContainer.SetSiblingIndex(0);
        }
        return result;
    }
    
    /// <summary>
    /// Undoes TemporaryMoveOnTop, given the data it returned for the same name. If no instance is
    /// active, it logs an error and reopens the window, which also closes unpinned windows.
    /// </summary>
    public GameObject MoveBack(string name, MoveOnTopData data)
    {
        var windows = m_windowCache.GetAllActive(name);
        GameObject window;
        if (windows.Count > 0)
        {
            window = windows[0];
            data.order.Apply(this, window);
        }
        else
        {
            Debug.LogError("window doesn't exist");
            window = ToggleSpecialWindowWithName(name, false, false);
        }

        var iWindow = window.GetComponent<IWindow>();
        if (iWindow != null && iWindow.type == WindowManager.Type.Fullscreen 
                            && m_windowContainers.TryGetValue(WindowManager.Type.Internal, out var container))
        {
            // Puts the Internal container back at the index that TemporaryMoveOnTop saved for the
            // same fullscreen window.
            container.SetSiblingIndex(data.internalIndex);
        }
        return window;
    }
    
    /// <summary>
    /// Only toggles activity; stack order and selection stay as they are.
    /// </summary>
    public void HideActiveWindows()
    {
        foreach (var window in m_activeWindows)
        {
            window.SetActive(false);
        }
    }
    
    public void ShowActiveWindows()
    {
        foreach (var window in m_activeWindows)
        {
            window.SetActive(true);
        }
    }
    
    public void ToggleSpecialWindow(string name)
    {
        // showOnly is true here, so an already open window is raised rather than closed.
        ToggleSpecialWindowWithName(name, true);
    }

    /// <summary>
    /// There are three cases. If none is active, the window is fetched or instantiated and added,
    /// closing unpinned windows unless doNotClosePrevious is set. If one is active and showOnly is
    /// false, the first instance is closed. If one is active and showOnly is true, it is raised.
    /// The result is null when the name is empty or has no prefab.
    /// </summary>
    public GameObject ToggleSpecialWindowWithName(string name, bool showOnly = false, bool doNotClosePrevious = false)
    {
        var existingWindows = m_windowCache.GetAllActive(name);
        bool exists = existingWindows.Count > 0;
        if (!exists)
        {
            var windowGO = GetWindowWithName(name);
            if (windowGO != null)
            {
                AddWindow(windowGO, doNotClosePrevious);
            }
            // The flag is set even when no window could be made.
            m_newWindowIntroduced = true;
            return windowGO;
        }
        
        if (!showOnly)
        {
            //hide if shown
            var windowGO = existingWindows[0];
            windowGO.GetComponent<IWindow>().TryClose();
            return windowGO;
        }
            
        m_newWindowIntroduced = true;
        MoveOnTop(existingWindows[0]);
        return existingWindows[0];
    }

    public GameObject GetSpecialWindowWithName(string name)
    {
        var existingWindows = m_windowCache.GetAllActive(name);
        bool exists = existingWindows.Count > 0;
        if (!exists)
        {
            return null;
        }

        return existingWindows[0];
    }
    
    /// <summary>
    /// Returns the T component of the first active window with this name, or null when none is
    /// active.
    /// </summary>
    public T IsWindowsActive<T>(string name) where T : Window
    {
        var g = GetSpecialWindowWithName(name);
        if (g == null)
        {
            return null;
        }

        return g.GetComponent<T>();
    }

    /// <summary>
    /// Both openers pass showOnly false, so an already open window of that name is closed and its
    /// component returned. The internal variant leaves other unpinned windows open.
    /// </summary>
    public T OpenInternalWindow<T>(string windowName)
    {
        return ToggleSpecialWindowWithName(windowName, false, true).GetComponent<T>();
    }
    
    public T OpenWindow<T>(string windowName)
    {
        return ToggleSpecialWindowWithName(windowName, false, false).GetComponent<T>();
    }

    public void ShowPromptWindow(IDeletionPromptProvider deletionPromptProvider, string cancelButtonText, string confirmButtonText,
        Func<bool> cancelCallback, Func<bool> confirmCallback)
    {
        ShowPromptWindow(deletionPromptProvider.GetPromptCaption(), deletionPromptProvider.GetPromptMessage(), cancelButtonText, confirmButtonText, cancelCallback, confirmCallback);
    }
    
    /// <summary>
    /// A prompt is always added this way, closing unpinned windows first, and the introduced flag
    /// is not set.
    /// </summary>
    public void ShowPromptWindow(string caption, string message, string cancelButtonText, string confirmButtonText, 
        Func<bool> cancelCallback, Func<bool> confirmCallback)
    {
        var windowGO = GetWindowWithName("PromptWindow");
        AddWindow(windowGO);
        windowGO.GetComponent<PromptWindow>().Setup(caption, message, cancelButtonText, confirmButtonText, cancelCallback, confirmCallback);
    }

    public void ShowNotificationWindow(NotificationData notification)
    {
        ShowNotificationWindow(notification.windowName, notification.id).ShowNotificationWindowFor(notification);
    }
    
    /// <summary>
    /// The first active instance is reused, whatever entity it is already showing. Otherwise a new
    /// instance is opened without closing other windows.
    /// </summary>
    public INotificationWindow ShowNotificationWindow(string windowName, ulong entityId)
    {
        INotificationWindow windowComponent = null;

        var existingWindow = m_windowCache.GetAllActive(windowName)?.FirstOrDefault();
        if (existingWindow != null)
        {
            windowComponent = existingWindow.GetComponent<INotificationWindow>();
        }

        if (windowComponent == null)
        {
            windowComponent = OpenInternalWindow<INotificationWindow>(windowName);
        }

        return windowComponent;
    }
    
    public void CloseNotificationWindow(NotificationData notification)
    {
        CloseNotificationWindow(notification.windowName, notification.id);
    }
    
    public void CloseNotificationWindow(string windowName, ulong entityId)
    {
        // Iterates over a copy, so RemoveWindow hiding windows cannot disturb the loop. This path
        // removes matches directly instead of calling TryClose.
        foreach(var window in new List<GameObject>(m_windowCache.GetAllActive(windowName)))
        {
            if (window.GetComponent<INotificationWindow>().IsShowingFor(entityId))
            {
                RemoveWindow(windowName, window);
            }
        }
    }


    public bool OpenObjectWindow(IClickableObject clickableObject)
    {
        var windowName = clickableObject.GetWindowName();
        return OpenObjectWindow(clickableObject, windowName);
    }
    /// <summary>
    /// Two-way map between objects and their debug windows. ShowDebugWindowFor fills both sides
    /// together, and RemoveWindow and ClearWindows empty them together.
    /// </summary>
    Dictionary<object, GameObject> m_object2Window = new Dictionary<object, GameObject>();
    Dictionary<GameObject, object> m_window2Object = new Dictionary<GameObject, object>();
    
    /// <summary>
    /// A window already showing this object is raised and true is returned. Otherwise a fetched
    /// window is asked to show the object; it is added only if ShowInfoFor accepts, and handed back
    /// to the cache if not. False means nothing was shown.
    /// </summary>
    bool OpenObjectWindow(IClickableObject clickableObject, string windowName)
    {
        var window = FindActiveWindowFor(clickableObject, windowName);
        if (window != null)
        {
            m_newWindowIntroduced = true;
            MoveOnTop(window);
            return true;
        }
        
        var go = GetWindowWithName(windowName);
        var created = false;
        if (go != null)
        {
            created = go.GetComponent<IObjectInfoWindow>().ShowInfoFor(clickableObject);
            if (created)
            {
                AddWindow(go);
                m_newWindowIntroduced = true;
            }
            else
            {
                m_windowCache.HideGameObject(windowName, go);
            }
        }

        return created;
    }

    /// <summary>
    /// Keeps one debug window per object: a repeat call raises the existing one. New windows are
    /// added without closing others.
    /// </summary>
    public void ShowDebugWindowFor(object obj)
    {
        if (m_object2Window.TryGetValue(obj, out var window))
        {
            m_newWindowIntroduced = true;
            MoveOnTop(window);
        }
        else
        {
            var go = GetWindowWithName("ServiceDebugWindow");
            if (go != null)
            {
                m_object2Window.Add(obj, go);
                m_window2Object.Add(go, obj);
                go.GetComponent<ServiceDebugWindow>().Show(obj);
                AddWindow(go, true);
                m_newWindowIntroduced = true;
            }
        }
    }

    /// <summary>
    /// A cached instance is re-activated; otherwise the prefab is instantiated under the first
    /// container and registered with the cache. Either way the instance gets its name and is moved
    /// into its type's container. The prefab must carry an IWindow component. Empty names and
    /// unknown names give null; unknown names also log an error.
    /// </summary>
    GameObject GetWindowWithName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        var windowGO = m_windowCache.GetGameObjectByName(name);
        if (windowGO == null)
        {
            if (!m_windowPrefabs.TryGetValue(name, out var windowPrefab))
            {
                Debug.LogError("failed to find a window with a name " + name);
                return null;
            }
            windowGO = GameObject.Instantiate(m_windowPrefabs[name], m_windowContainers.Values.First());
            m_windowCache.AddGameObjectWithName(name, windowGO);
        }
        else
        {
            windowGO.SetActive(true);
        }

        var window = windowGO.GetComponent<IWindow>();
        window.windowName = name;
        windowGO.transform.SetParent(m_windowContainers[window.type]);

        return windowGO;
    }

    public void CloseActiveWindowFor(IClickableObject clickable)
    {
        var window = FindActiveWindowFor(clickable, clickable.GetWindowName());
        if (window != null)
        {
            window.GetComponent<IWindow>()?.TryClose();
        }
    }

    /// <summary>
    /// Every active window of this name must carry an IObjectInfoWindow component, and the first
    /// one that reports showing the object is returned.
    /// </summary>
    public GameObject FindActiveWindowFor(IClickableObject clickableObject, string windowName)
    {
        GameObject window = null;
        foreach(var w in m_windowCache.GetAllActive(windowName))
        {
            if (w.GetComponent<IObjectInfoWindow>().IsShowingInfoFor(clickableObject))
            {
                window = w;
                break;
            }
        }

        return window;
    }

    private void CloseAllUnpinnedWindows(bool closeAll = false)
    {
        // Iterates over a copy, since TryClose can remove windows from m_activeWindows. Pinned,
        // Fullscreen and System windows survive unless closeAll is set.
        foreach (var w in new List<GameObject>(m_activeWindows))
        {
            var iWindow = w.GetComponent<IWindow>();
            bool isImmutable = iWindow.type == WindowManager.Type.Fullscreen || iWindow.type == WindowManager.Type.System;
            if ((!iWindow.isPinned && !isImmutable) || closeAll)
            {
                iWindow.TryClose();
            }
        }
    }

    /// <summary>
    /// After the optional closing of unpinned windows, the new window goes on top. The old top is
    /// deselected, the new window is started with RemoveWindow as its close callback, selected, and
    /// set as last sibling in its type container so it draws above the others. It is then placed at
    /// its type's saved position.
    /// </summary>
    private void AddWindow(GameObject window, bool doNotClosePrevious = false)
    {
        if (!doNotClosePrevious)
        {
            CloseAllUnpinnedWindows();
        }

        var prevWindow = m_activeWindows.Count > 0 ? m_activeWindows[0].GetComponent<IWindow>() : null;
        var newWindow = window.GetComponent<IWindow>();


        var savedWindowPosition =
            m_positions.GetOrCreate(newWindow.type);
            
        // The position is copied from the first same-type window still in the stack after the
        // closing step. With none, it resets to anchored (0,0).
        var sameTypeWindow = m_activeWindows.ConvertAll(w => w.GetComponent<IWindow>())
            .Where(w => w.type == newWindow.type)
            .FirstOrDefault();
        savedWindowPosition.CopyFrom(sameTypeWindow);

        if (newWindow.type == Type.Modal || newWindow.type == Type.Notification)
        {
            if (m_multiWindowsSupport)
                savedWindowPosition.Offset();
        }

        prevWindow?.Deselect();
        m_activeWindows.Insert(0, window);
        
        newWindow?.StartShow(RemoveWindow);
        newWindow?.Select();
        window.transform.SetParent(m_windowContainers[newWindow.type]);
        window.transform.SetAsLastSibling();
        savedWindowPosition?.Apply(newWindow);
    }

    /// <summary>
    /// This is the close callback handed to each window. It drops any debug-object mapping, hides
    /// the window under the given cache name, removes it from the stack and selects the new top.
    /// </summary>
    private void RemoveWindow(string name, GameObject window)
    {
        if (m_window2Object.TryGetValue(window, out var obj))
        {
            m_window2Object.Remove(window);
            m_object2Window.Remove(obj);
        }

        m_windowCache.HideGameObject(name, window);
        m_activeWindows.Remove(window);
        if (m_activeWindows.Count > 0)
        {
            ExecuteIfIWindow(m_activeWindows[0], w => w.Select());
        }
    }

    /// <summary>
    /// Returns the window's previous stack index, or -1 if the window is not in the stack. For
    /// example, a window at index 2 returns 2 and ends at 0, which TemporaryMoveOnTop stores so
    /// MoveBack can restore it.
    /// </summary>
    private int MoveOnTop(GameObject window)
    {
        var index = m_activeWindows.FindIndex(w => window == w);
        if (index < 0)
        {
            return -1;
        }
        MoveFromTo(window, index, 0);
        return index;
    }
    
    /// <summary>
    /// When from equals to, nothing happens, so the top is not deselected and reselected. The old
    /// top is deselected before the move and the new top selected after it.
    /// </summary>
    private void MoveFromTo(GameObject windowGO, int from, int to)
    {
        if (from == to)
        {
            return;
        }

        ExecuteIfIWindow(m_activeWindows[0], w => w.Deselect());
        m_activeWindows.RemoveAt(from);
        m_activeWindows.Insert(to, windowGO);
        ExecuteIfIWindow(m_activeWindows[0], w => w.Select());

        var window = windowGO.GetComponent<IWindow>();
        // The stack is top first, but later siblings draw in front, so the sibling index is
        // childCount − to − 1. With 4 children, to = 0 gives 3 (front) and to = 2 gives 1. This
        // assumes the container's children follow stack order.
        windowGO.transform.SetSiblingIndex(m_windowContainers[window.type].transform.childCount - to - 1);
    }
    

    /// <summary>
    /// Objects without an IWindow component are skipped silently.
    /// </summary>
    private void ExecuteIfIWindow(GameObject windowGO, Action<IWindow> action)
    {
        var window = windowGO.GetComponent<IWindow>();
        if (window != null)
        {
            action(window);
        }
    }

    /// <summary>
    /// Only the top window counts: the result is true when it is Fullscreen or Modal. A Modal lying
    /// under a Notification gives false.
    /// </summary>
    public bool HasActiveWindowOpened()
    {
        if (m_activeWindows.Count > 0)
        {
            var top = m_activeWindows[0].GetComponent<IWindow>();
            if (top.type == Type.Fullscreen || top.type == Type.Modal)
            {
                return true;
            }
        }

        return false;
    }
}
