/*
 * Drives the interactive tool that links linkedObject to candidate objects of the given service
 * groups. Setup stores the groups, highlight mask, candidate provider and linker modes, then
 * SetMode fetches candidates, caches each one's relation status and turns on drawing and/or link
 * input. While registered for updates, UnityUpdate tracks the hovered shape, shows tooltips, and
 * on a left click HandleClick issues a LinkObjectCommand toggling the link. UpdateVisual turns
 * each cached status into a colored ground highlight, a tracking icon and, for connected objects,
 * an arched line, creating or destroying those as needed.
 */
using System;
using System.Collections.Generic;
using ExtensionMethods;
using DrateLix;
using DrateLix.Commands;
using DrateLix.Utilities;
using UnityEngine;

public class LinkTool : Tool, IUnityUpdate, ITopPanelBlocker
{
	/// <summary>
	/// Flags, so Linking and DrawRelations can be on together; the code here tests only those two
	/// bits.
	/// </summary>
	[Flags]
	public enum Mode
	{
		None = 0,
		Normal = 1,
		Linking = 2,
		DrawRelations = 4
	}

	public ILinkedObject linkedObject;

	/// <summary>
	/// Latches a left press so one press triggers at most one HandleClick until the button is
	/// released.
	/// </summary>
	private bool m_clicked;

	private static TrackingIcon m_linkedTrackingIconPrefab;

	private static TrackingIcon m_availableButConnectedTrackingIconPrefab;

	private static TrackingIcon m_unlinkedTrackingIconPrefab;

	/// <summary>
	/// Shared by every tool instance: it records which icon name each object was given, so the next
	/// UpdateVisual can remove that icon before adding another.
	/// </summary>
	private static Dictionary<ILinkedObject, string> m_trackingIcons = new Dictionary<ILinkedObject, string>();

	public Action<LinkTool> LinkToolCancelled;

	public Action<LinkTool> LinkToolFinished;

	public Action<LinkTool> LinkToolDeactivated;

	public Action<LinkTool, ILinkedObject, RelationStatus, string> ObjectStatusHasChanged;

	/// <summary>
	/// Cached status per object, filled by UpdateRelations. Drawing and tooltips read this cache,
	/// while hover filtering and clicks query ObjectLinker again.
	/// </summary>
	private Dictionary<ILinkedObject, RelationStatus> m_relations = new Dictionary<ILinkedObject, RelationStatus>();

	private Color EmptyColor = new Color32(0, 0, 0, 0);

	/// <summary>
	/// Resting tints use alpha 76; the variants named Selected use a higher alpha and mark the
	/// hovered object.
	/// </summary>
	private Color SelfGroundColor = new Color32(18, 223, 255, 76);

	private Color AvailableToLinkColor = new Color32(18, 255, 255, 76);

	private Color AvailableToLinkSelectedColor = new Color32(18, 223, 255, 156);

	private Color AvailableButConnectedToLinkColor = new Color32(249, 203, 72, 76);

	private Color AvailableButConnectedToLinkSelectedColor = new Color32(249, 203, 72, 108);

	private Color ConnectedToLinkColor = new Color32(16, 255, 16, 76);

	private Color ConnectedToLinkSelectedColor = new Color32(0, 237, 22, 156);

	private Color NoPathColor = new Color32(184, 0, 17, 76);

	private Dictionary<ILinkedObject, CurvedLineRenderer> m_connections = new Dictionary<ILinkedObject, CurvedLineRenderer>();

	/// <summary>
	/// Arched lines to connected objects, keyed by target; once created they are only recolored.
	/// </summary>
	private Dictionary<ILinkedObject, CurvedLineRenderer> m_curvedConnections = new Dictionary<ILinkedObject, CurvedLineRenderer>();

	/// <summary>
	/// Ground highlight per object, created on its first visible UpdateVisual and destroyed when it
	/// is hidden.
	/// </summary>
	private Dictionary<ILinkedObject, LinkObjectHightlighting> m_hightlighting = new Dictionary<ILinkedObject, LinkObjectHightlighting>();

	/// <summary>
	/// Statuses that get drawn: UpdateVisual hides any object whose status bit is not in this mask.
	/// </summary>
	private RelationStatus m_highlightingMask;

	private Mode m_mode;

	private InputManager m_input;

	private List<ILinkedObject> m_linkedObjects;

	private ILinkedObject m_highlightedLinkedObject;

	private List<int> m_groups;

	/// <summary>
	/// Called with groups and tag to get the candidates; GetConnectedObject also calls it with
	/// other groups.
	/// </summary>
	private Func<List<int>, string, List<ILinkedObject>> m_linkedObjectsProvider;

	private UIController m_uiController;

	private CursorManager m_cursorManager;

	private CommandManager m_commandManager;

	private string m_tag;

	/// <summary>
	/// Both modes are passed unchanged into every LinkObjectCommand.
	/// </summary>
	private ObjectLinker.Mode m_fromMode;

	private ObjectLinker.Mode m_toMode;

	/// <summary>
	/// Loaded on first use and cached statically for all instances.
	/// </summary>
	private static TrackingIcon linkedTrackingIconPrefab => m_linkedTrackingIconPrefab ?? (m_linkedTrackingIconPrefab = ResourceLoader.Load<TrackingIcon>("Prefabs/UI/TrackingIcons/LinkedIcon"));

	private static TrackingIcon availableButConnectedTrackingIconPrefab => m_availableButConnectedTrackingIconPrefab ?? (m_availableButConnectedTrackingIconPrefab = ResourceLoader.Load<TrackingIcon>("Prefabs/UI/TrackingIcons/AvailableButLinkedIcon"));

	private static TrackingIcon unlinkedTrackingIconPrefab => m_unlinkedTrackingIconPrefab ?? (m_unlinkedTrackingIconPrefab = ResourceLoader.Load<TrackingIcon>("Prefabs/UI/TrackingIcons/UnlinkedIcon"));

	public List<int> groups => m_groups;

	public LinkTool()
	{
		m_uiController = DependencyResolver.Get<UIController>();
		m_cursorManager = DependencyResolver.Get<CursorManager>();
		m_commandManager = DependencyResolver.Get<CommandManager>();
		m_input = DependencyResolver.Get<InputManager>();
	}

	/// <summary>
	/// A different groups list or mask forces SetMode to rebuild even when the mode is unchanged.
	/// Groups are compared by reference, so a new list with equal contents still forces a rebuild.
	/// linkedObject must already be set, because the rebuild computes relations against it.
	/// </summary>
	public void Setup(List<int> groups, RelationStatus highlightingMask, Mode mode, Func<List<int>, string, List<ILinkedObject>> linkedObjectsProvider, ObjectLinker.Mode fromMode, ObjectLinker.Mode toMode, bool force = false, string tag = null)
	{
		m_tag = tag;
		if (m_groups != groups)
		{
			m_groups = groups;
			force = true;
		}
		if (m_highlightingMask != highlightingMask)
		{
			m_highlightingMask = highlightingMask;
			force = true;
		}
		m_linkedObjectsProvider = linkedObjectsProvider;
		m_fromMode = fromMode;
		m_toMode = toMode;
		SetMode(mode, force);
	}

	/// <summary>
	/// Order matters: old visuals are torn down over the previous m_linkedObjects before the
	/// provider replaces that list, so highlights of objects that drop out are still removed. Link
	/// mode is entered or left only when the Linking bit actually changes.
	/// </summary>
	private void SetMode(Mode mode, bool force = false)
	{
		if (!force && m_mode == mode)
		{
			return;
		}
		if ((m_mode & Mode.DrawRelations) != 0)
		{
			DeactivateVisualMode();
		}
		if ((m_mode & Mode.Linking) != 0 && (mode & Mode.Linking) == 0)
		{
			DeactivateLinkMode();
		}
		if ((mode & Mode.DrawRelations) != 0 || (mode & Mode.Linking) != 0)
		{
			// Candidates and statuses must be fresh before ActivateVisualMode reads them.
			m_linkedObjects = m_linkedObjectsProvider(m_groups, m_tag);
			UpdateRelations();
		}
		if ((mode & Mode.DrawRelations) != 0)
		{
			ActivateVisualMode();
		}
		if ((mode & Mode.Linking) != 0 && (m_mode & Mode.Linking) == 0)
		{
			ActivateLinkMode();
		}
		m_mode = mode;
	}

	/// <summary>
	/// Esc first leaves link mode and reports the key as handled; otherwise the base tool handles
	/// it.
	/// </summary>
	public override bool EscPressed()
	{
		if (IsLinkingMode())
		{
			DeactivateLinkMode();
			return true;
		}
		return base.EscPressed();
	}

	public bool IsLinkingMode()
	{
		return (m_mode & Mode.Linking) != 0;
	}

	private void ActivateLinkMode()
	{
		m_uiController.HideBuildingPanel();
		m_uiController.windowManager.HideActiveWindows();
		m_input.SetActiveTool(this);
		m_cursorManager.ActivateCursor(Global.LinkModeCursorIndex);
	}

	private void DeactivateLinkMode()
	{
		m_uiController.windowManager.ShowActiveWindows();
		m_cursorManager.ActivateDefaultCursor();
		m_input.ActivateDefaultTool();
	}

	/// <summary>
	/// Returns the first provided object whose cached status is Connected, or null. Objects missing
	/// from the cache are skipped, so the result depends on the last UpdateRelations.
	/// </summary>
	public ILinkedObject GetConnectedObject(List<int> groups)
	{
		List<ILinkedObject> list = m_linkedObjectsProvider(groups, m_tag);
		foreach (ILinkedObject key in list)
		{
			if (m_relations.TryGetValue(key, out var value))
			{
				if (value == RelationStatus.Connected)
				{
					Debug.Log("Connected");
					return key;
				}
				if (value == RelationStatus.Available)
				{
					Debug.Log("Disconnected");
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Returns Self for linkedObject itself and NoPath when the road network does not join the two
	/// objects. Otherwise it returns the linker's stored status, or Available when none is stored.
	/// </summary>
	public RelationStatus GetLocalRelationStatus(ILinkedObject linkedObject)
	{
		RelationStatus result = RelationStatus.None;
		if (this.linkedObject == linkedObject)
		{
			result = RelationStatus.Self;
		}
		else if (RoadNetwork.CheckIfObjectsInTheSameGroup(this.linkedObject.roadNetworkAgent, linkedObject.roadNetworkAgent))
		{
			RelationStatus relationStatus = (RelationStatus)ObjectLinker.GetRelationStatus(this.linkedObject.id, linkedObject.id);
			if (relationStatus != RelationStatus.None)
			{
				result = relationStatus;
			}
			else
			{
				result = RelationStatus.Available;
				// Available turns into AvailableButConnectedToAnother when a group that
				// linkedObject also links through has linked ids that exclude it. For example, if
				// group g lists [7] and linkedObject has id 5 and g among its groups, that status
				// results. With [5, 7], group g does not trigger it.
				Dictionary<int, List<ulong>> groups = ObjectLinker.GetGroups(linkedObject.id);
				if (groups != null)
				{
					foreach (int key in groups.Keys)
					{
						if (!this.linkedObject.linkingGroups.Contains(key))
						{
							continue;
						}
						List<ulong> list = groups[key];
						if (list.Count > 0 && !list.Contains(this.linkedObject.id))
						{
							return RelationStatus.AvailableButConnectedToAnother;
						}
					}
				}
			}
		}
		else
		{
			result = RelationStatus.NoPath;
		}
		return result;
	}

	/// <summary>
	/// Clear drops entries for objects no longer provided, then linkedObject (Self) and every
	/// candidate are recomputed.
	/// </summary>
	private void UpdateRelations()
	{
		m_relations.Clear();
		m_relations[linkedObject] = GetLocalRelationStatus(linkedObject);
		foreach (ILinkedObject otherObject in m_linkedObjects)
		{
			m_relations[otherObject] = GetLocalRelationStatus(otherObject);
		}
	}

	/// <summary>
	/// Refreshes one entry and leaves the rest of the cache as it is.
	/// </summary>
	private void UpdateRelations(ILinkedObject linkedObject)
	{
		m_relations[linkedObject] = GetLocalRelationStatus(linkedObject);
	}

	public override void Deactivate()
	{
		base.Deactivate();
		// Only the Linking flag is dropped, so DrawRelations visuals stay on screen after
		// deactivation.
		EnumUtils.StaticUnset(ref m_mode, Mode.Linking);
		LinkToolDeactivated?.Invoke(this);
	}

	/// <summary>
	/// Registers for per-frame updates and draws every object once under the mask.
	/// DeactivateVisualMode passes None instead, which hides each object and removes its icon,
	/// highlight and lines.
	/// </summary>
	private void ActivateVisualMode()
	{
		ObserversManager<IUnityUpdate>.Add(this);
		UpdateVisual(linkedObject, m_highlightingMask);
		foreach (ILinkedObject otherObject in m_linkedObjects)
		{
			UpdateVisual(otherObject, m_highlightingMask);
		}
	}

	private void DeactivateVisualMode()
	{
		ObserversManager<IUnityUpdate>.Remove(this);
		UpdateVisual(linkedObject, RelationStatus.None);
		foreach (ILinkedObject otherObject in m_linkedObjects)
		{
			UpdateVisual(otherObject, RelationStatus.None);
		}
	}

	public override void Cancel()
	{
		base.Cancel();
		LinkToolCancelled?.Invoke(this);
	}

	public override void Finish()
	{
		base.Finish();
		LinkToolFinished?.Invoke(this);
	}

	public override InputPhase CheckInput()
	{
		// A right click ends a started tool, and an unstarted tool in link mode asks to start.
		if (m_inputManager.GetMouseButtonDown(1) && base.started)
		{
			return InputPhase.ShouldFinish;
		}
		if (!base.started && (m_mode & Mode.Linking) != 0)
		{
			return InputPhase.CanStart;
		}
		return InputPhase.NoInput;
	}

	public override InputPhase CheckUIInput()
	{
		// Unlike CheckInput, a right click here asks to finish even before the tool has started.
		if (m_inputManager.GetMouseButtonDown(1))
		{
			return InputPhase.ShouldFinish;
		}
		if (!base.started && (m_mode & Mode.Linking) != 0)
		{
			return InputPhase.CanStart;
		}
		return InputPhase.NoInput;
	}

	public override bool useGridSnapping => false;

	/// <summary>
	/// Does nothing unless the tool is active.
	/// </summary>
	public void UnityUpdate()
	{
		if (!m_active)
		{
			return;
		}
		InputManager inputManager = DependencyResolver.Get<InputManager>();
		ILinkedObject linkedObject = GetLinkedObject(worldPosition.ToV2());
		// When the hover target changes, both the old and the new object are redrawn so only the
		// new one shows the selected tint. This works because m_highlightedLinkedObject is updated
		// before those redraws read it.
		if (m_highlightedLinkedObject != linkedObject)
		{
			ILinkedObject highlightedLinkedObject = m_highlightedLinkedObject;
			m_highlightedLinkedObject = linkedObject;
			if (highlightedLinkedObject != null)
			{
				UpdateVisual(highlightedLinkedObject, m_highlightingMask);
			}
			if (linkedObject != null)
			{
				if (m_relations.TryGetValue(linkedObject, out var value))
				{
					m_uiController.ShowToolTip(ToolTipForStatus(value));
				}
				else
				{
					m_uiController.HideToolTip();
				}
				UpdateVisual(linkedObject, m_highlightingMask);
			}
			else
			{
				m_uiController.HideToolTip();
			}
		}
		// The press is handled once per hold. Listeners receive None for an unlink, while the
		// sound name maps None to Available, giving for example "Play_Available" or
		// "Play_Connected".
		if (inputManager.GetMouseButtonDown(0) && !m_clicked)
		{
			m_clicked = true;
			m_uiController.HideToolTip();
			if (HandleClick(linkedObject, out var newRelationStatus))
			{
				ObjectStatusHasChanged?.Invoke(this, linkedObject, newRelationStatus, m_tag);
				if (newRelationStatus == RelationStatus.None)
				{
					newRelationStatus = RelationStatus.Available;
				}
				SoundManager.mainAudio.PlaySound("Play_" + newRelationStatus);
			}
		}
		if (inputManager.GetMouseButtonUp(0) && m_clicked)
		{
			m_clicked = false;
		}
	}

	/// <summary>
	/// Maps the four hoverable statuses to localized text; any other status, such as Self or None,
	/// throws.
	/// </summary>
	private string ToolTipForStatus(RelationStatus relationStatus)
	{
		string result = string.Empty;
		switch (relationStatus)
		{
		case RelationStatus.Available:
			result = LocalizationManager.GetLocalized("AVAILABLE_FOR_LINKING_TOOLTIP");
			break;
		case RelationStatus.Connected:
			result = LocalizationManager.GetLocalized("ALREADY_CONNECTED_TOOLTIP");
			break;
		case RelationStatus.NoPath:
			result = LocalizationManager.GetLocalized("NO_PATH_TO_BUILDING_TOOLTIP");
			break;
		case RelationStatus.AvailableButConnectedToAnother:
			result = LocalizationManager.GetLocalized("CONNECTED_TO_ANOTHER_FACILITY");
			break;
		default:
			throw new ArgumentOutOfRangeException("relationStatus", relationStatus, null);
		}
		return result;
	}

	/// <summary>
	/// Returns the first candidate, in provider order, whose shape contains the point and whose
	/// live status is one of the four listed. Self and None objects are never hovered, and
	/// overlapping shapes resolve to the earlier candidate.
	/// </summary>
	public ILinkedObject GetLinkedObject(Vector2 position)
	{
		foreach (ILinkedObject linkedObject in m_linkedObjects)
		{
			switch (GetRelationStatus(linkedObject))
			{
			case RelationStatus.AvailableButConnectedToAnother:
			case RelationStatus.Available:
			case RelationStatus.Connected:
			case RelationStatus.NoPath:
				if (linkedObject.shape.ContainsPoint(position))
				{
					return linkedObject;
				}
				break;
			}
		}
		return null;
	}

	/// <summary>
	/// The stored status is used as is, except None and Connected, which are recomputed locally. A
	/// Connected link whose road network no longer joins the objects therefore reads as NoPath, and
	/// a missing link reads as Available, AvailableButConnectedToAnother, NoPath or Self.
	/// </summary>
	private RelationStatus GetRelationStatus(ILinkedObject linkedObject)
	{
		RelationStatus relationStatus = (RelationStatus)ObjectLinker.GetRelationStatus(this.linkedObject.id, linkedObject.id);
		if (relationStatus == RelationStatus.None || relationStatus == RelationStatus.Connected)
		{
			relationStatus = GetLocalRelationStatus(linkedObject);
		}
		return relationStatus;
	}

	/// <summary>
	/// Order-sensitive hash starting at 19 with multiplier 31; an int's hash is its own value, so
	/// [3] gives 19 * 31 + 3 = 592 and an empty list gives 19. It wraps on overflow unless checked
	/// arithmetic is enabled. LinkObjectComponent builds its groups with it from one-element lists.
	/// </summary>
	public static int GetHashCode(List<int> jobTypes)
	{
		int hash = 19;
		for (int i = 0; i < jobTypes.Count; i++)
		{
			int jobType = jobTypes[i];
			hash = hash * 31 + jobType.GetHashCode();
		}
		return hash;
	}

	/// <summary>
	/// Available or AvailableButConnectedToAnother requests Connected, and Connected requests None
	/// (unlink). Anything else, no hovered object, or a pointer over UI returns false. The command
	/// executes only if CheckCommand accepts it, but the method returns true with the requested
	/// status either way.
	/// </summary>
	private bool HandleClick(ILinkedObject linkedObject, out RelationStatus newRelationStatus)
	{
		newRelationStatus = RelationStatus.None;
		if (InputManager.IsOverUI())
		{
			return false;
		}
		if (linkedObject != null)
		{
			RelationStatus relationStatus = RelationStatus.None;
			RelationStatus currentStatus = GetRelationStatus(linkedObject);
			switch (currentStatus)
			{
			default:
				return false;
			case RelationStatus.AvailableButConnectedToAnother:
			case RelationStatus.Available:
				relationStatus = RelationStatus.Connected;
				break;
			case RelationStatus.Connected:
				relationStatus = RelationStatus.None;
				break;
			}
			// The group argument is the hash of the whole m_groups list, and the status is sent as
			// a ushort.
			LinkObjectCommand linkObjectCommand = new LinkObjectCommand(this.linkedObject.id, linkedObject.id, GetHashCode(m_groups), (ushort)relationStatus, m_fromMode, m_toMode);
			if (m_commandManager.CheckCommand(linkObjectCommand, out var _))
			{
				m_commandManager.ExecuteCommand(linkObjectCommand);
			}
			newRelationStatus = relationStatus;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Skips objects with no cached status. A status outside the mask, or one with no case such as
	/// None, hides the object and destroys its highlight and lines. Otherwise the status picks a
	/// fill color, an icon and whether an arch is drawn.
	/// </summary>
	private void UpdateVisual(ILinkedObject linkedObject, RelationStatus mask)
	{
		if (linkedObject == null || !m_relations.ContainsKey(linkedObject))
		{
			return;
		}
		Color color = EmptyColor;
		Color lineColor = EmptyColor;
		bool drawCurve = false;
		bool hide = false;
		TrackingIcon trackingIcon = null;
		RelationStatus relationStatus = m_relations[linkedObject];
		if ((mask & relationStatus) == RelationStatus.None)
		{
			hide = true;
		}
		else
		{
			bool isHighlighted = m_highlightedLinkedObject == linkedObject;
			switch (relationStatus)
			{
			case RelationStatus.Self:
				color = SelfGroundColor;
				break;
			case RelationStatus.Available:
				color = (isHighlighted ? AvailableToLinkSelectedColor : AvailableToLinkColor);
				lineColor = (isHighlighted ? AvailableToLinkSelectedColor : AvailableToLinkColor);
				drawCurve = false;
				trackingIcon = unlinkedTrackingIconPrefab;
				break;
			case RelationStatus.AvailableButConnectedToAnother:
				color = (isHighlighted ? AvailableButConnectedToLinkSelectedColor : AvailableButConnectedToLinkColor);
				lineColor = (isHighlighted ? AvailableButConnectedToLinkSelectedColor : AvailableButConnectedToLinkColor);
				drawCurve = false;
				trackingIcon = availableButConnectedTrackingIconPrefab;
				break;
			case RelationStatus.Connected:
			{
				// A link whose road network no longer joins the objects is drawn in the NoPath
				// color with the unlinked icon and gets no arch.
				bool inSameGroup = RoadNetwork.CheckIfObjectsInTheSameGroup(linkedObject.roadNetworkAgent, this.linkedObject.roadNetworkAgent);
				if (inSameGroup)
				{
					color = (isHighlighted ? ConnectedToLinkSelectedColor : ConnectedToLinkColor);
					lineColor = (isHighlighted ? ConnectedToLinkSelectedColor : ConnectedToLinkColor);
					trackingIcon = linkedTrackingIconPrefab;
				}
				else
				{
					color = NoPathColor;
					lineColor = NoPathColor;
					trackingIcon = unlinkedTrackingIconPrefab;
				}
				drawCurve = inSameGroup;
				break;
			}
			case RelationStatus.NoPath:
				color = NoPathColor;
				trackingIcon = unlinkedTrackingIconPrefab;
				break;
			default:
				hide = true;
				break;
			}
		}
		// Any icon this tool added earlier is removed first, so each object carries at most one
		// icon from it. The name is stored because the new icon may differ.
		if (m_trackingIcons.TryGetValue(linkedObject, out var iconName))
		{
			m_trackingIcons.Remove(linkedObject);
			linkedObject.trackingIconGroup.Remove(iconName);
		}
		// Objects without an icon group get no icon.
		if (trackingIcon != null && linkedObject.trackingIconGroup != null)
		{
			linkedObject.trackingIconGroup.Add(trackingIcon.name, trackingIcon);
			m_trackingIcons.Add(linkedObject, trackingIcon.name);
		}
		if (hide)
		{
			if (m_hightlighting.TryGetValue(linkedObject, out var existingHighlighting))
			{
				m_hightlighting.Remove(linkedObject);
				UnityEngine.Object.Destroy(existingHighlighting.gameObject);
			}
			if (m_connections.TryGetValue(linkedObject, out var connection))
			{
				m_connections.Remove(linkedObject);
				UnityEngine.Object.Destroy(connection.gameObject);
			}
			if (m_curvedConnections.TryGetValue(linkedObject, out var curvedConnection))
			{
				m_curvedConnections.Remove(linkedObject);
				UnityEngine.Object.Destroy(curvedConnection.gameObject);
			}
		}
		else
		{
			if (drawCurve)
			{
				// An existing arch is only recolored, not rebuilt, so it keeps the endpoints it
				// was created with.
				if (m_curvedConnections.TryGetValue(linkedObject, out var existingCurve))
				{
					existingCurve.UpdateColor(lineColor);
				}
				else
				{
					CurvedLineRenderer curvedLineRenderer = GameObject.Instantiate(Global.curvedLinePrefab);
					Vector3[] curvedPath = GetCurvedPath(this.linkedObject.linkedLineStartPosition, linkedObject.linkedLineStartPosition, 20);
					curvedLineRenderer.Setup(curvedPath, lineColor, 1f, 0f);
					m_curvedConnections.Add(linkedObject, curvedLineRenderer);
				}
			}
			else if (m_connections.TryGetValue(linkedObject, out var existingConnection))
			{
				m_connections.Remove(linkedObject);
				UnityEngine.Object.Destroy(existingConnection.gameObject);
			}
			// Created once per object and lifted 0.1 above the ground. Its meshes are built from
			// the shape at creation, so later shape changes are not shown while it exists.
			if (!m_hightlighting.TryGetValue(linkedObject, out var highlighting))
			{
				highlighting = UnityEngine.Object.Instantiate(ResourceLoader.Load<LinkObjectHightlighting>("Prefabs/LinkedObjects/LinkObjectHightlighting"));
				highlighting.transform.position = Vector3.up * 0.1f;
				highlighting.Setup(linkedObject);
				m_hightlighting.Add(linkedObject, highlighting);
			}
			highlighting.UpdateColor(color);
		}
	}

	/// <summary>
	/// Builds a quadratic Bezier arch whose control point sits above the midpoint. Its height grows
	/// from 50 to 200 as the distance goes from 10 to 1000, clamped at both ends; a distance of 505
	/// gives t = 0.5 and a height of 125.
	/// </summary>
	private Vector3[] GetCurvedPath(Vector3 pos1, Vector3 pos2, int iterations)
	{
		Vector3 control = Vector3.Lerp(pos1, pos2, 0.5f);
		float distance = Vector3.Distance(pos1, pos2);
		float t = Mathf.InverseLerp(10f, 1000f, distance);
		control.y = Mathf.Lerp(50f, 200f, t);
		Vector3[] points = new Vector3[iterations];
		QuadraticBezier3D quadraticBezier3D = new QuadraticBezier3D(pos1, control, pos2);
		// Samples are evenly spaced in t and include both ends; with the caller's 20 samples, step
		// is 1/19.
		float step = 1f / (float)(iterations - 1);
		for (int i = 0; i < iterations; i++)
		{
			points[i] = quadraticBezier3D.GetPoint(step * (float)i);
		}
		return points;
	}
}
