/*
 * Serializable data types describing bindable key actions: categories hold action descriptions,
 * and each description carries default key codes and a KeyActionId. KeyActionId wraps a single
 * string and compares, hashes and prints by that string, so two separate instances with the same
 * text act as the same dictionary key. Its implicit conversion from string is what lets the
 * KeyActions fields below be declared from plain literals.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Classes.Core.Input.Binding
{
    [Serializable]
    public class KeyActionCategory
	{
		/// <summary>
		/// Name used as the key of KeyActionsConfig's category lookup, so it has to be unique
		/// across the asset.
		/// </summary>
		public string category;
		public List<KeyActionDescription> keyActionDescriptions;
		public bool invisible;
	}

    [Serializable]
    public class KeyActionDescription
    {
	    /// <summary>
	    /// Copied into KeyBinder's mapping only for actions that have no saved binding, then padded
	    /// with KeyCode.None up to KeyBinder.maxKeysForAction slots.
	    /// </summary>
	    public List<KeyCode> defaultKeyCodes;
        public KeyActionId keyActionId;
        public string description;
        public bool editable = true;
    }

    [Serializable]
    public class KeyActionId
    {
	    /// <summary>
	    /// Serialized private field so Unity stores the id in the asset while code sees only the
	    /// read-only id property.
	    /// </summary>
	    [SerializeField] private string m_id;
	    public string id => m_id;

	    public KeyActionId(string id)
	    {
		    m_id = id;
	    }

	    /// <summary>
	    /// Reads rValue.id directly, so converting a null KeyActionId to string throws
	    /// NullReferenceException.
	    /// </summary>
	    public static implicit operator string(KeyActionId rValue)
	    {
		    return rValue.id;
	    }

	    /// <summary>
	    /// Allocates a new instance on every conversion; lookups still work because equality and
	    /// hashing go by the string rather than by reference.
	    /// </summary>
	    public static implicit operator KeyActionId(string rValue)
	    {
		    return new KeyActionId(rValue);
	    }

	    /// <summary>
	    /// A null id falls back to the reference hash, so two null-id instances hash differently,
	    /// which agrees with == treating them as unequal.
	    /// </summary>
	    public override int GetHashCode()
	    {
		    if (id is null)
		    {
			    return base.GetHashCode();
		    }
		    return id.GetHashCode();
	    }

	    public override bool Equals(object obj)
	    {
		    return this.Equals(obj as KeyActionId);
	    }

	    /// <summary>
	    /// Ordinal, case-sensitive string comparison; a null argument, including a non-KeyActionId
	    /// passed through Equals(object), gives false.
	    /// </summary>
	    public bool Equals(KeyActionId obj)
	    {
		    return obj != null && obj.id.Equals(this.id);
	    }

	    /// <summary>
	    /// Example: new KeyActionId("Rotate") == "Rotate" is true because the literal converts and
	    /// the ids match, while two instances whose ids are both null are equal only if they are
	    /// the same reference.
	    /// </summary>
	    public static bool operator ==(KeyActionId obj1, KeyActionId obj2)
	    {
		    // If both are null, or both are same instance, return true.
		    if (ReferenceEquals(obj1, obj2))
		    {
			    return true;
		    }

		    // If one is null, but not both, return false.
		    if (((object)obj1 == null) || ((object)obj2 == null))
		    {
			    return false;
		    }

		    if (obj1.id == null)
		    {
			    return false;
		    }

		    if (obj2.id == null)
		    {
			    return false;
		    }

		    return obj1.id.Equals(obj2.id);
	    }

	    public static bool operator !=(KeyActionId obj1, KeyActionId obj2)
	    {
		    return !(obj1 == obj2);
	    }

	    public override string ToString()
	    {
		    return id;
	    }
    }

    public static class KeyActions
    {
	    /// <summary>
	    /// Each value must match, case-sensitively, a keyActionId in the config asset, or KeyBinder
	    /// and KeyActionsConfig lookups for it fail; for instance ChangeHudVisibility matches only
	    /// the text "ChangeHUDvisibility".
	    /// </summary>
	    public static KeyActionId ESC = "ESC";
	    public static KeyActionId Alt = "Alt";
	    public static KeyActionId Shift = "Shift";
	    public static KeyActionId Ctrl = "Ctrl";
	    public static KeyActionId Enter = "Enter";
	    public static KeyActionId Tab = "Tab";
	    public static KeyActionId FreeCameraMode = "FreeCameraMode";
	    public static KeyActionId ChangeHudVisibility = "ChangeHUDvisibility";

	    // Camera
	    public static KeyActionId CameraMoveLeft = "Move Left";
	    public static KeyActionId CameraMoveRight = "Move Right";
	    public static KeyActionId CameraMoveDown = "Move Down";
	    public static KeyActionId CameraMoveUp = "Move Up";
	    public static KeyActionId CameraRotateLeft = "Rotate Left";
	    public static KeyActionId CameraRotateRight = "Rotate Right";
	    public static KeyActionId CameraRotateUp = "Rotate Up";
	    public static KeyActionId CameraRotateDown = "Rotate Down";
	    public static KeyActionId CameraZoomIn = "Zoom In";
	    public static KeyActionId CameraZoomOut = "Zoom Out";
	    public static KeyActionId CameraAcceleration = "Camera Acceleration";

	    //Build
	    public static KeyActionId IgnoreSnapping = "Ignore Snapping";
	    public static KeyActionId Rotate = "Rotate";
	    public static KeyActionId MultipleConstructing = "Multiple Constructing";
	    public static KeyActionId BuildMode = "Build Mode";
	    public static KeyActionId BulldozerTool = "Bulldozer Tool";
	    public static KeyActionId NextGridStep = "Next Grid Step";
	    public static KeyActionId PreviousGridStep = "Previous Grid Step";
	    public static KeyActionId NextFloor = "Next Floor";
	    public static KeyActionId PreviousFloor = "Previous Floor";

	    //Game speed
	    public static KeyActionId PauseGame = "Pause Game";
	    public static KeyActionId SlowSpeed = "Slow Speed";
	    public static KeyActionId NormalSpeed = "Normal Speed";
	    public static KeyActionId FastSpeed = "Fast Speed";
	    public static KeyActionId ExtremeSpeed = "Extreme Speed";
	    public static KeyActionId SpeedOfLight = "Speed Of Light";
	    public static KeyActionId IncreaseSpeed = "Increase Speed";
	    public static KeyActionId DecreaseSpeed = "Decrease Speed";

	    //Cheats
	    public static KeyActionId Cheat1M = "Cheat 1M";

	    //Quick save / load
	    public static KeyActionId QuickSave = "Quick Save";
	    public static KeyActionId QuickLoad = "Quick Load";

	    public static KeyActionId GameHelp = "Game Help";

	    public static KeyActionId ToggleOnDemandPanel = "Toggle On-Demand Panel";

	    //Console
	    public static KeyActionId ConsoleSubmit = "Console Submit";
	    public static KeyActionId ConsoleNavigateUp = "Console Navigate Up";
	    public static KeyActionId ConsoleNavigateDown = "Console Navigate Down";
	    public static KeyActionId ConsoleCaretLeft = "Console Caret Left";
	    public static KeyActionId ConsoleCaretRight = "Console Caret Right";
    }
}
