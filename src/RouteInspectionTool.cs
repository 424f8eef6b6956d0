/*
 * Lets the user hover the nodes of a route, highlight every node under the cursor, lock that set
 * with a left click and step through it one node at a time. UpdateCursor rebuilds the candidate
 * list each frame while nothing is locked. CheckInput turns mouse and key presses into tool
 * phases, and Finish locks the set and reports its first node. SetRoute must give a route before
 * OnRender draws it.
 */
using System;
using System.Collections.Generic;
using Pathfinding;
using TrafficSystem;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

public class RouteInspectionTool : Tool, IOnRender {
	private bool   m_leftMouseButtonDown;
	private bool   m_leftMouseButtonClicked;
	private bool   m_rightMouseButtonDown;
	private bool   m_rightMouseButtonClicked;
	private HighlightDrawer highlightDrawer { get; set; }
	private IPickingProvider m_pickingProvider;
	public  IPickingProvider pickingProvider {
		get { return m_pickingProvider; }
		set { m_pickingProvider = value; }
	}

	public List<IPickTarget> currentTargets {
		get { return m_currentTargets; }
	}
	
	public Vector3 pointOnTarget { get; set;}

	private bool m_targetsSelected;
	
	public System.Action<IPickTarget> objectPicked;

	/// <summary>
	/// Five colours that cycle over the stacked targets by their index.
	/// </summary>
	Color[] m_colors = new Color[] {Color.blue, Color.red, Color.black, Color.green, Color.magenta};

	List<IPickTarget> m_currentTargets = new List<IPickTarget>(16);
	List<IPickTarget> m_newTargets = new List<IPickTarget>(16);

	private Route m_route;

	/// <summary>
	/// Keeps the index in the range -1 to Count-1, where -1 means all targets are shown. With 3
	/// targets, PageUp from 2 gives 3, which wraps to -1. PageDown from -1 gives -2, which wraps to
	/// 2.
	/// </summary>
	private void UpdateHighlightedObjectIndex() {
		if (m_highlightedObjectIndex >= currentTargets.Count) {
			m_highlightedObjectIndex = -1;
		} else if (m_highlightedObjectIndex < -1) {
			m_highlightedObjectIndex = currentTargets.Count - 1;
		}
	}

	public RouteInspectionTool() {
		//material
		var laneMaterial = ResourceLoader.Load<Material>("tsres/HighlightLaneMaterial");
		var junctionMaterial = ResourceLoader.Load<Material>("tsres/HighlightJunctionMaterial");
		highlightDrawer = new HighlightDrawer(laneMaterial, junctionMaterial);

		//cursor
		var cursorGo = ResourceLoader.Load<GameObject>("tsres/ast_cursor");
		var meshFilter = cursorGo.GetComponentInChildren<MeshFilter>();
		highlightDrawer.cursorMaterial = new Material(Shader.Find("Diffuse"));
		highlightDrawer.cursorMesh = meshFilter.sharedMesh;
		highlightDrawer.cursorRotation = meshFilter.transform.rotation;
	}

	public int m_highlightedObjectIndex = -1;
	private Camera m_cachedMainCamera;

	public override Tool.InputPhase CheckInput() {
		// A click counts only as a release that follows a frame where the button was down. The
		// click flag must be worked out before the down flag is overwritten.
		m_leftMouseButtonClicked = m_leftMouseButtonDown && m_inputManager.GetMouseButtonUp(0);
		m_leftMouseButtonDown    = m_inputManager.GetMouseButton(0);

		m_rightMouseButtonClicked = m_rightMouseButtonDown && m_inputManager.GetMouseButtonUp(1);
		m_rightMouseButtonDown    = m_inputManager.GetMouseButton(1);

		// The first left click over candidates finishes the tool, and Finish locks the selection.
		// Further left clicks do nothing until a right click unlocks it.
		if (m_leftMouseButtonClicked && m_currentTargets.Count > 0
		                             && !m_targetsSelected) {
			return Tool.InputPhase.ShouldFinish;
		}

		if (m_targetsSelected) {
			if (Input.GetKeyDown(KeyCode.PageDown)) {
				m_highlightedObjectIndex -= 1;
				UpdateHighlightedObjectIndex();
				PopulateHighlightedObjects();
			} else if (Input.GetKeyDown(KeyCode.PageUp)) {
				m_highlightedObjectIndex += 1;
				UpdateHighlightedObjectIndex();
				PopulateHighlightedObjects();
			}
		}

		// A right click with nothing under the cursor asks to leave the tool. Otherwise it unlocks
		// the selection, so hovering picks targets again.
		if (m_rightMouseButtonClicked) {
			if (m_currentTargets.Count == 0) {
				//nothing to pick from current position; go out
				return Tool.InputPhase.ShouldDeactivate;
			} else {
				m_targetsSelected = false;
			}
		}
		return base.CheckInput();
	}

	public override bool useGridSnapping {
		get { return false; }
	}

	public override void Activate(IInputManager manager) {
		base.Activate(manager);
		InitCursor();
		m_cachedMainCamera = Camera.main;
	}
	public override void Deactivate() {
		base.Deactivate();
		HideCursor();
		highlightDrawer.SetHighlightedTarget(null);
	}
	private void InitCursor() {
	}
	private void HideCursor() {
		highlightDrawer.HideCursor();
	}

	public override void Update(bool isOverUI) {
		base.Update(isOverUI);
		UpdateCursor(isOverUI);
	}
	public override void UpdateCursor(bool isOverUI) {
		base.UpdateCursor(isOverUI);
		// Picking pauses while a selection is locked, which keeps the stepped-through list stable.
		if (m_pickingProvider != null && !m_targetsSelected) {
			Vector3 hitPos = Vector3.positiveInfinity;
			m_newTargets.Clear();
			// Collects every point stacked at the cursor. Each call resumes after the previous
			// point's index, and the loop ends when the provider returns null or a target that is
			// not a PointTarget.
			var target = m_pickingProvider.PickTargets(worldInput, 0, out hitPos) as ExternalRoads.PointTarget;
			while (target != null) {
				m_newTargets.Add(target);
				target = m_pickingProvider.PickTargets(worldInput, target.pointIndex + 1, out hitPos) as ExternalRoads.PointTarget;
			}
			pointOnTarget = hitPos;

			var finalHitPos = hitPos;

			//check if new targets match previously found targets 
			bool targetsMatch = false;
			//check if lists have same lengths
			if (m_currentTargets != null && m_currentTargets.Count > 0 &&
				m_currentTargets.Count == m_newTargets.Count) {
				//compare targets agains each other in new list
				for (int i = 0; i < m_newTargets.Count; i++) {

					int targetIdCompare = m_newTargets [i].GetTargetId ();
					bool itemFound = false;

					//check each new target against the found targets from a previous
					for (int j = 0; j < m_currentTargets.Count; j++) {
						IPickTarget val = m_currentTargets [j];
						if (targetIdCompare == val.GetTargetId ()) {
							//target found, as expected. Found an item "i" is equal to one item in list "m_currentTargets"
							itemFound = true;
							break;
						}
					}

					//if the search didn't find any matches in the previous list, then the list is assumed new and a state change requested
					if (!itemFound) {
						targetsMatch = true;
						break;
					}

				}
			}

			//If:
			//1) The current target list is (less than) the new list of targets doesn't equal 
			//2) OR the target list didn't match the previous list...
			//then
			// RESET highlight targets and regenerate the list!
			if (m_currentTargets == null || m_currentTargets.Count != m_newTargets.Count || targetsMatch) {
					// After a rebuild, the index goes back to -1 so every new target is
					// highlighted at once.
					m_highlightedObjectIndex = -1;
					m_currentTargets.Clear();
					m_currentTargets.AddRange(m_newTargets);
					PopulateHighlightedObjects();
			}
			
			if (highlightDrawer != null) {
				highlightDrawer.cursorScale    = Vector3.one;
				// The cursor mesh hovers half a unit above the hit point.
				highlightDrawer.cursorPosition = finalHitPos + Vector3.up * 0.5f; 
				highlightDrawer.showCursor     = true;
			}
		}
	}

	/// <summary>
	/// Redraws the highlight set from scratch, holding either all targets (index -1) or only the
	/// chosen one. Traffic route points also get a colour and a height by their position. For
	/// example, i=2 gives red... i=2 is black at YOffset 0.75, and i=5 wraps back to blue at 1.5.
	/// </summary>
	private void PopulateHighlightedObjects() {
		if (highlightDrawer != null) highlightDrawer.ClearHighlightedTargets();
		for (int i = 0; i < m_currentTargets.Count; i++) {
			if (m_highlightedObjectIndex == -1 || m_highlightedObjectIndex == i) {
				var target = m_currentTargets[i];
				var trafficRoutePoint = target as TrafficRoute.TrafficRoutePoint;
				if (trafficRoutePoint != null) {
					trafficRoutePoint.highlightColor = m_colors[i % m_colors.Length];
					trafficRoutePoint.YOffset = (i+1) * 0.25f; 
				}
				if (highlightDrawer != null) highlightDrawer.AddHighlightedTarget(target);
			}
		}
	}

	/// <summary>
	/// Culls against the camera cached in Activate, then draws the route and, when there are
	/// candidates, the highlights.
	/// </summary>
	public void OnRender() {
		InGameHandles.UpdateFrustumCulling(m_cachedMainCamera);
		m_route.DrawInGizmos();
		if (m_currentTargets.Count > 0) {
			highlightDrawer.Draw();
		}
	}

	public override void Finish() {
		base.Finish();
		m_targetsSelected = true;
		// Listeners get the first candidate, or null when the list is empty.
		objectPicked?.Invoke(m_currentTargets.Count>0 ? m_currentTargets[0] : null);
	}
	public override void Cancel() {
		base.Cancel();
		HideCursor();
		highlightDrawer.SetHighlightedTarget(null);
	}

	/// <summary>
	/// A null route clears the picking provider, which stops UpdateCursor from picking. Otherwise
	/// each node becomes a pickable point with radius 1 that carries the node itself as its data.
	/// </summary>
	public void SetRoute(Route route) {
		m_route = route;
		if (m_route == null) {
			this.pickingProvider = null;
			return;
		}
		var pickingProvider = new ExternalRoads.PointsPickingProvider(
			m_route.nodes.ConvertAll(pn => new ExternalRoads.PointsPickingProvider.PointAndData(pn.position, pn)), 
			1f, 
			ExternalRoads.genericHighlightMaterial);
		// Only traffic routes create TrafficRoutePoint targets, which are the ones
		// PopulateHighlightedObjects colours and offsets.
		if (m_route is TrafficRoute) {
			pickingProvider.PointTargetCreation = TrafficPointTargetCreation;
		} else {
			pickingProvider.PointTargetCreation = null;
		}
		this.pickingProvider = pickingProvider;
	}

	private ExternalRoads.PointTarget TrafficPointTargetCreation(int pointIndex, ExternalRoads.PointsPickingProvider.PointAndData pointAndData) {
		return new TrafficRoute.TrafficRoutePoint(
			pointIndex, 
			pointAndData.point, 
			1f, 
			pointAndData.data);
	}
}
