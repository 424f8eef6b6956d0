/*
 * Shows a draggable IMGUI window with the fields of whatever object is assigned to
 * inspectorTarget. Assigning a target scans its type for a method marked with
 * InGameInspectorAttribute that takes this component as its only argument. OnGUI calls that method
 * inside the window's scroll view. When no such method exists, it walks the target's public and
 * [SerializeField] fields by reflection, drawing strings, ints and floats as label rows and
 * recursing into other values under named foldouts. OnEnable must run before drawing, since it
 * builds the call arguments and the foldout state map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class InGameInspector : MonoBehaviour
{
    /// <summary>
    /// Marks a custom drawer method; the inspectorTarget setter accepts it only with exactly one
    /// InGameInspector parameter.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class InGameInspectorAttribute : Attribute
    {
    }

    /// <summary>
    /// Pixel sizes; collapsed, the window is m_expandToggleWidth + 20 by m_headerHeight + 10, so 80
    /// by 30 here.
    /// </summary>
    private int m_windowWidth = 350;
    private int m_windowHeight = 500;
    private int m_headerHeight = 20;
    private int m_expandToggleWidth = 60;

    private object m_inspectorTarget;
    private System.Reflection.MethodInfo m_inspectorDrawMethodInfo;
    /// <summary>
    /// Holds { this }, so a custom drawer receives this component and can call its Draw...Field
    /// helpers.
    /// </summary>
    private object[] m_methodCallParams;
    private Rect m_inspectorWindowRect;
    private bool m_inspectorExpanded;
    /// <summary>
    /// Foldout open state keyed only by label, so nested fields with the same name share one entry.
    /// </summary>
    private Dictionary<string, bool> m_expandedFields;
    private Vector2 m_scrollPosition;
    private GUIStyle m_foldoutStyle;
    public int indent;
    
    public object inspectorTarget
    {
        get => m_inspectorTarget;

        // The first matching method in reflection order wins, public or not, instance or static.
        // Clearing the method first makes a target without one use the default inspector instead
        // of the previous target's drawer.
        set
        {
            m_inspectorTarget = value;
            m_inspectorDrawMethodInfo = null;
            if (m_inspectorTarget != null)
            {
                System.Reflection.MethodInfo[] methodInfos =
                    m_inspectorTarget.GetType().GetMethods(System.Reflection.BindingFlags.Public |
                                                           System.Reflection.BindingFlags.NonPublic |
                                                           System.Reflection.BindingFlags.Instance |
                                                           System.Reflection.BindingFlags.Static);
                foreach (System.Reflection.MethodInfo m in methodInfos)
                {
                    if (m.GetCustomAttributes(typeof(InGameInspectorAttribute), true).Length > 0)
                    {
                        System.Reflection.ParameterInfo[] parameterInfos = m.GetParameters();
                        if (parameterInfos.Length == 1 && parameterInfos[0].ParameterType == typeof(InGameInspector))
                        {
                            m_inspectorDrawMethodInfo = m;
                            break;
                        }
                    }
                }
            }
        }
    }

    private void OnEnable()
    {
        m_methodCallParams = new object[] { this };
        m_expandedFields = new Dictionary<string, bool>();
    }

    private void Awake()
    {
        DrateLix.Utilities.DependencyResolver.Add(this);
    }
    
    private void OnGUI()
    {
        if (m_inspectorTarget == null)
        {
            return;
        }
        if (m_foldoutStyle == null)
        {
            // Made here because GUI.skin may only be read inside OnGUI.
            m_foldoutStyle = new GUIStyle(GUI.skin.toggle);
        }
        if (m_inspectorExpanded)
        {
            m_inspectorWindowRect.width = m_windowWidth;
            m_inspectorWindowRect.height = m_windowHeight;
        }
        else
        {
            m_inspectorWindowRect.width = m_expandToggleWidth + 20;
            m_inspectorWindowRect.height = m_headerHeight + 10;
        }
        // Storing the returned rectangle keeps drags across frames.
        m_inspectorWindowRect = GUILayout.Window(0, m_inspectorWindowRect, DrawInspectorWindow, "Inspector");
    }

    private void DrawInspectorWindow(int id)
    {
        // The drag area starts right of the toggle so clicks there flip it instead of dragging;
        // with defaults it spans x 60 to 350 of the header.
        GUI.DragWindow(new Rect(m_expandToggleWidth, 0, m_windowWidth - m_expandToggleWidth, m_headerHeight));
        GUILayout.BeginVertical();
        m_inspectorExpanded = GUI.Toggle(new Rect(0, 0, m_expandToggleWidth, m_headerHeight), m_inspectorExpanded, "Enable");
        if (m_inspectorExpanded)
        {
            m_scrollPosition = GUILayout.BeginScrollView(m_scrollPosition);
            GUILayout.BeginVertical();
            if (m_inspectorDrawMethodInfo == null)
            {
                DrawDefaultInspector(m_inspectorTarget);
            }
            else
            {
                m_inspectorDrawMethodInfo.Invoke(m_inspectorTarget, m_methodCallParams);
            }
            GUILayout.EndVertical();
            GUILayout.EndScrollView();
        }
        GUILayout.EndVertical();
    }

    public void DrawStringField(string fieldName, string fieldValue)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(fieldName);
        GUILayout.Label(fieldValue);
        GUILayout.EndHorizontal();
    }

    public void DrawIntField(string fieldName, int fieldValue)
    {
        DrawStringField(fieldName, fieldValue.ToString());
    }

    public void DrawFloatField(string fieldName, float fieldValue)
    {
        DrawStringField(fieldName, fieldValue.ToString());
    }

    /// <summary>
    /// Only exact string, int and float types get label rows; anything else, such as a Vector3,
    /// becomes a foldout named after the field whose public fields (x, y, z) are drawn as floats.
    /// </summary>
    public void DrawFieldDrawer(object sourceObject, System.Reflection.FieldInfo fieldInfo)
    {
        Type fieldType = fieldInfo.FieldType;
        object value = fieldInfo.GetValue(sourceObject);
        if (fieldType == typeof(string))
        {
            DrawStringField(fieldInfo.Name, value as string);
        }
        else if (fieldType == typeof(int))
        {
            DrawIntField(fieldInfo.Name, (int)value);
        }
        else if (fieldType == typeof(float))
        {
            DrawFloatField(fieldInfo.Name, (float)value);
        }
        else
        {
            DrawDefaultInspector(value, fieldInfo.Name);
        }
    }

    public void DrawDefaultInspector(object sourceObject, string foldoutName = null)
    {
        // Without a label the object is the root and always drawn open. For a label never seen,
        // TryGetValue leaves expanded false, so nested foldouts start closed.
        bool expanded = foldoutName == null;
        if (foldoutName != null)
        {
            m_expandedFields.TryGetValue(foldoutName, out expanded);
            expanded = GUILayout.Toggle(expanded, foldoutName, m_foldoutStyle);
            m_expandedFields[foldoutName] = expanded;
        }
        if (expanded && sourceObject != null)
        {
            System.Reflection.FieldInfo[] fieldsInfo = sourceObject.GetType().GetFields(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // Public instance fields plus non-public ones marked [SerializeField].
            foreach (System.Reflection.FieldInfo field in fieldsInfo.Where(field => field.IsPublic || field.IsDefined(typeof(SerializeField), false)))
            {
                DrawFieldDrawer(sourceObject, field);
            }
        }
    }

    public bool Foldout(bool value, string label)
    {
        return GUILayout.Toggle(value, label, m_foldoutStyle);
    }

    [InspectorButton("InspectSampleObject")]
    public bool m_InspectSampleObject;
    /// <summary>
    /// Setting the property runs the drawer scan; DummyTest has no marked method, so the default
    /// inspector shows it.
    /// </summary>
    private void InspectSampleObject()
    {
        Debug.Log("InspectSampleObject");
        DummyTest sampleObject = new DummyTest();
        sampleObject.lalala = 100500;
        sampleObject.stringField = "dummy";
        sampleObject.vector3 = new Vector3(100, 200, 300);
        sampleObject.vector2 = new Vector2(10, 20);
        inspectorTarget = sampleObject;
    }

    public class DummyTest
    {
        public int lalala;
        public string stringField;
        public Vector3 vector3;
        public Vector3 vector2;
    }
}
