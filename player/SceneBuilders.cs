// The scenes, as the player builds them: scenes are not data here, so each builder creates the scene's root
// GameObjects with the game's own MonoBehaviours. A serialized reference that a scene would hold is filled with a
// blank placeholder GameObject carrying the field's component type (prefab fields get one outside the scene);
// serializable plain fields, lists and arrays are never null, as Unity's deserializer leaves them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static class SceneBuilders
{
    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    private static GameObject s_prefabs;

    public static void BuildBootScene()
    {
        Activate(Root("LoadingScreen", typeof(LoadingScreen)));
    }

    public static void BuildMenuScene()
    {
        Activate(Root("MainMenu", typeof(MainMenu)));
    }

    public static void BuildGameScene()
    {
        var cameras = new GameObject("Cameras");
        var mainCamera = new GameObject("Main Camera");
        mainCamera.SetActive(false);
        mainCamera.transform.SetParent(cameras.transform, false);
        mainCamera.tag = "MainCamera";
        mainCamera.AddComponent<Camera>();
        AddWired(mainCamera, typeof(CameraItem));
        AddWired(mainCamera, typeof(SHCamera));
        new GameObject("Cinematics");
        new GameObject("Trajectories");

        var objects = new List<GameObject>
        {
            mainCamera,
            Root("UIController", typeof(UIController)),
            Root("InputManager", typeof(InputManager)),
            Root("CursorManager", typeof(CursorManager)),
            Root("ObjectsContainer", typeof(ObjectsContainer)),
            Root("UnityScenarioPlayer", typeof(DrateLix.Commands.UnityScenarioPlayer)),
            Root("NotificationManager", typeof(NotificationManager)),
            Root("TrafficSystemManagerInGame", typeof(TrafficSystem.TrafficSystemManagerInGame)),
            Root("ExternalRoadsLoader", typeof(ExternalRoadsLoader)),
            Root("TerrainManager", typeof(TerrainManager)),
            Root("NewRoadBuilderManager", typeof(DrateLix.Roads.NewRoadBuilderManager)),
            Root("TerminalBuilder", typeof(DrateLix.Builders.Terminals.TerminalBuilder)),
            Root("ConsoleCanvas", typeof(Assets.QuadalioConsole.Scripts.QuadalioConsole)),
            Root("DayNight", typeof(DayNight)),
            Root("InGameInspector", typeof(InGameInspector)),
            Root("TrackingIconManager", typeof(TrackingIconManager)),
            Root("InputController", typeof(InputController)),
            Root("SoundManager", typeof(SoundManager)),
            Root("GameLoadingScreenCreator", typeof(Classes.Core.LoadingScreen.GameLoadingScreenCreator)),
            Root("PendingFlightList", typeof(PendingFlightList)),
            Root("TimePanel", typeof(TimePanel)),
        };
        var loader = Root("Loader", typeof(Loader));
        SetField(loader.GetComponent<Loader>(), "m_defaultConfig", Resources.Load<TextAsset>("DefaultConfig"));
        objects.Add(loader);

        // Scene references between the scene's own objects.
        foreach (var go in objects)
        {
            foreach (var component in go.GetComponents<MonoBehaviour>())
            {
                LinkSceneObjects(component, objects);
            }
        }
        objects.ForEach(Activate);
    }

    /// <summary>A root object, inactive until the whole scene is built, with its component wired.</summary>
    public static GameObject Root(string name, Type component)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        AddWired(go, component);
        return go;
    }

    public static void Activate(GameObject go)
    {
        go.SetActive(true);
    }

    public static Component AddWired(GameObject go, Type type)
    {
        var component = go.AddComponent(type);
        Wire(component, 0);
        return component;
    }

    private static void SetField(object target, string name, object value)
    {
        for (var t = target.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(name, Fields);
            if (f != null)
            {
                f.SetValue(target, value);
                return;
            }
        }
    }

    private static IEnumerable<FieldInfo> SerializedFields(Type type)
    {
        for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
        {
            foreach (var f in t.GetFields(Fields))
            {
                if (!f.IsInitOnly && !f.IsLiteral && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)))
                {
                    yield return f;
                }
            }
        }
    }

    /// <summary>A field that a scene object of the list can fill points at it, as the scene would.</summary>
    private static void LinkSceneObjects(MonoBehaviour component, List<GameObject> objects)
    {
        foreach (var f in SerializedFields(component.GetType()))
        {
            if (typeof(Component).IsAssignableFrom(f.FieldType) && !f.FieldType.IsAbstract)
            {
                var scene = objects.Select(o => o.GetComponent(f.FieldType)).FirstOrDefault(c => c != null);
                if (scene != null && scene.gameObject != component.gameObject)
                {
                    f.SetValue(component, scene);
                }
            }
        }
    }

    /// <summary>Fills what Unity's deserializer would: blank placeholders, empty lists, plain serializable objects.</summary>
    public static void Wire(object target, int depth)
    {
        var owner = (target as Component)?.gameObject;
        foreach (var f in SerializedFields(target.GetType()))
        {
            if (f.GetValue(target) != null && !(f.GetValue(target) is UnityEngine.Object o && o == null))
            {
                continue;
            }
            var value = Placeholder(f.FieldType, f.Name, owner, depth);
            if (value != null)
            {
                f.SetValue(target, value);
            }
        }
    }

    private static object Placeholder(Type type, string name, GameObject owner, int depth)
    {
        if (type == typeof(string))
        {
            return string.Empty;
        }
        if (type.IsArray)
        {
            return Array.CreateInstance(type.GetElementType(), 0);
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            return Activator.CreateInstance(type);
        }
        if (depth > 3 || type.IsInterface || type.IsPointer || type.IsGenericTypeDefinition || typeof(Delegate).IsAssignableFrom(type))
        {
            return null;
        }
        if (typeof(UnityEngine.Object).IsAssignableFrom(type))
        {
            return ObjectPlaceholder(type, name, owner, depth);
        }
        if (type.IsClass && type.IsDefined(typeof(SerializableAttribute)) && type.GetConstructor(Type.EmptyTypes) != null)
        {
            var value = Activator.CreateInstance(type);
            Wire(value, depth + 1);
            return value;
        }
        return null;
    }

    private static UnityEngine.Object ObjectPlaceholder(Type type, string name, GameObject owner, int depth)
    {
        bool prefab = name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("template", StringComparison.OrdinalIgnoreCase) >= 0;
        if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
        {
            var concrete = Concrete(type);
            if (concrete == null || owner == null)
            {
                return null;
            }
            var go = new GameObject(name.TrimStart('m', '_'));
            go.SetActive(false);
            if (concrete == typeof(RectTransform))
            {
                return go.AddComponent<RectTransform>();
            }
            Component component = concrete == typeof(GameObject) || concrete == typeof(Transform) ? null : AddWiredPlaceholder(go, concrete, depth);
            go.transform.SetParent(prefab ? Prefabs().transform : owner.transform, false);
            go.SetActive(true);
            if (concrete == typeof(GameObject))
            {
                return go;
            }
            return concrete == typeof(Transform) ? go.transform : component;
        }
        if (typeof(ScriptableObject).IsAssignableFrom(type))
        {
            var concrete = Concrete(type);
            return concrete == null ? null : ScriptableObject.CreateInstance(concrete);
        }
        if (type == typeof(TextAsset))
        {
            return null;
        }
        var ctor = type.IsAbstract ? null : type.GetConstructor(Type.EmptyTypes);
        return ctor == null ? null : (UnityEngine.Object)ctor.Invoke(null);
    }

    private static Component AddWiredPlaceholder(GameObject go, Type type, int depth)
    {
        var component = go.AddComponent(type);
        Wire(component, depth + 1);
        return component;
    }

    /// <summary>The prefab placeholders live under an inactive root that no scene change destroys, as assets do.</summary>
    private static GameObject Prefabs()
    {
        if (s_prefabs == null)
        {
            s_prefabs = new GameObject("[Prefabs]");
            s_prefabs.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(s_prefabs);
        }
        return s_prefabs;
    }

    private static Type Concrete(Type type)
    {
        if (!type.IsAbstract)
        {
            return type;
        }
        return AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
            .FirstOrDefault(t => !t.IsAbstract && !t.IsGenericTypeDefinition && type.IsAssignableFrom(t));
    }
}
