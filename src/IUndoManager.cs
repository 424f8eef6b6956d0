/*
 * Records a Unity object together with a text description.
 */
using System;
using UnityEngine;

public interface IUndoManager
{
    void RecordObject( UnityEngine.Object obj, string description );
}
