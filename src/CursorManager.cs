/*
 * Swaps the cursor for textures from a serialized list, and registers itself with
 * DependencyResolver for as long as the object lives.
 */
using System.Collections.Generic;
using DrateLix.Utilities;
using UnityEngine;

public class CursorManager : MonoBehaviour
{
    [SerializeField]
    private List<Texture2D> m_cursors;

    private void Awake()
    {
        DependencyResolver.Add<CursorManager>(this);
    }

    private void OnDestroy()
    {
        DependencyResolver.Remove<CursorManager>(this);
    }

    public void ActivateCursor(int index)
    {
        // A zero hotspot puts the click point at the texture's top-left corner.
        Cursor.SetCursor(m_cursors[index], Vector2.zero, cursorMode: CursorMode.ForceSoftware);
    }

    public void ActivateDefaultCursor()
    {
        // The enum value is used as a list index, so m_cursors must be ordered to match
        // CursorType.
        ActivateCursor((int)CursorType.Pointer);
    }
}
