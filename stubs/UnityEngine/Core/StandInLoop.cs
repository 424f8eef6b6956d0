// The stand-in's player loop (no Unity counterpart; Unity runs this natively). It holds the live
// objects and runs one frame at a time: pending Starts, FixedUpdate, Update, coroutines,
// afterUpdate (DOTween), LateUpdate, end-of-frame coroutines, deferred Destroys, a pending scene
// load, then OnApplicationQuit once Application.Quit() was asked. Time advances by 1/30 s.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class StandInLoop
    {
        internal static readonly SortedDictionary<int, GameObject> s_objects = new SortedDictionary<int, GameObject>();
        internal static readonly List<GameObject> s_roots = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_pendingStart = new List<MonoBehaviour>();
        internal static readonly List<MonoBehaviour> s_updatable = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static readonly List<(Object obj, float time)> s_destroy = new List<(Object, float)>();
        internal static bool s_inEndOfFrame;
        static bool s_quitSent;

        public static event Action afterUpdate;

        public static bool quitRequested { get; internal set; }

        public static int Run(int maxFrames)
        {
            int n = 0;
            for (; n < maxFrames && !quitRequested; n++) RunFrame();
            return n;
        }

        public static void RunFrame()
        {
            // Game time moves by a fixed step each frame, whatever the wall clock says, unlike
            // Unity, where Time.time follows real elapsed time unless captureFramerate is set.
            Time.Advance();
            for (int i = 0; i < s_pendingStart.Count; i++)
            {
                var b = s_pendingStart[i];
                if (!b.m_destroyed && !b.isActiveAndEnabled) continue;
                s_pendingStart.RemoveAt(i--);
                if (b.m_destroyed) continue;
                b.m_started = true;
                b.Call(b.messages.start);
            }
            while (Time.s_fixedTime + Time.fixedDeltaTime <= Time.time)
            {
                Time.s_fixedTime += Time.fixedDeltaTime;
                Time.s_inFixedUpdate = true;
                Each(b => b.m_fixedUpdate);
                Time.s_inFixedUpdate = false;
            }
            Each(b => b.m_update);
            RunCoroutines(false);
            try
            {
                afterUpdate?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            Each(b => b.m_lateUpdate);
            RunCoroutines(true);
            for (int i = 0; i < s_destroy.Count; i++)
            {
                var (o, t) = s_destroy[i];
                if (t > Time.time) continue;
                s_destroy.RemoveAt(i--);
                if (o) DestroyNow(o);
            }
            SceneManager.LoadPending();
            if (quitRequested && !s_quitSent)
            {
                s_quitSent = true;
                foreach (var go in s_objects.Values.ToArray())
                {
                    if (!go.m_activeInHierarchy) continue;
                    foreach (var c in go.m_components.ToArray()) if (c is MonoBehaviour mb && mb.m_awoken) mb.Call(mb.messages.onApplicationQuit);
                }
                PlayerPrefs.Save();
            }
            s_updatable.RemoveAll(b => b.m_destroyed);
            s_coroutines.RemoveAll(c => c.m_done);
        }

        static void Each(Func<MonoBehaviour, Action> pick)
        {
            int n = s_updatable.Count;
            for (int i = 0; i < n; i++)
            {
                var b = s_updatable[i];
                var a = pick(b);
                if (a == null || !b.m_started || b.m_destroyed || !b.isActiveAndEnabled) continue;
                try
                {
                    a();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        static void RunCoroutines(bool endOfFrame)
        {
            s_inEndOfFrame = endOfFrame;
            int n = s_coroutines.Count;
            for (int i = 0; i < n; i++)
            {
                var c = s_coroutines[i];
                if (!c.m_done && c.Ready(endOfFrame)) c.Step();
            }
            s_inEndOfFrame = false;
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var c in s_coroutines)
            {
                if (ReferenceEquals(c.m_owner, owner) && (routine == null || c.m_root == routine)) c.m_done = true;
            }
        }

        public static void Reset()
        {
            foreach (var go in s_objects.Values.ToArray()) DestroyNow(go);
            s_objects.Clear();
            s_roots.Clear();
            s_pendingStart.Clear();
            s_updatable.Clear();
            s_coroutines.Clear();
            s_destroy.Clear();
            quitRequested = false;
            s_quitSent = false;
            Time.Reset();
            Input.Reset();
            SceneManager.Reset();
            Resources.s_cache.Clear();
            // Each run starts from the same random state, as the first one does.
            Random.InitState(1);
        }

        internal static void DestroyNow(Object o)
        {
            if (o.m_destroyed || o.m_dying) return;
            switch (o)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t when t.m_gameObject != null:
                    Debug.LogError("Can't destroy Transform component of '" + t.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
                    break;
                case Component c:
                    o.m_dying = true;
                    if (c is MonoBehaviour mb)
                    {
                        if (c.m_gameObject.m_activeInHierarchy) mb.Deactivate();
                        StopCoroutines(mb, null);
                        if (mb.m_awoken) mb.Call(mb.messages.onDestroy);
                    }
                    c.m_gameObject?.m_components.Remove(c);
                    o.m_destroyed = true;
                    break;
                case ScriptableObject so:
                    o.m_dying = true;
                    so.Send("OnDisable");
                    so.Send("OnDestroy");
                    o.m_destroyed = true;
                    break;
                default:
                    o.m_destroyed = true;
                    break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            var all = go.GetComponentsInChildren<Transform>(true).Select(t => t.m_gameObject).ToArray();
            foreach (var g in all) g.m_dying = true;
            go.UpdateActive();
            foreach (var g in all)
            {
                foreach (var c in g.m_components.ToArray())
                {
                    if (c is MonoBehaviour mb && mb.m_awoken && !mb.m_destroyed) mb.Call(mb.messages.onDestroy);
                }
            }
            var parent = go.m_transform.m_parent;
            if (parent != null) parent.m_children.Remove(go.m_transform);
            else s_roots.Remove(go);
            foreach (var g in all)
            {
                foreach (var c in g.m_components) c.m_destroyed = true;
                s_objects.Remove(g.GetInstanceID());
                g.m_destroyed = true;
            }
        }
    }
}
