/*
 * Base for the interactive terminal drawing tools. Activate creates the stencil through the
 * subclass's ShowStencil and shows the spacing lens. It also collects road-layer shapes of
 * constructed objects and road obstacles into the builder's blocker list, which Deactivate clears.
 * Each Update first runs local geometry checks (closing angle, distances, intersections) and only
 * then asks the builder whether the stencil can be built, colouring the stencil and showing area
 * and cost. A left click then either advances the stencil's phase or runs a BuildCommand. After a
 * build attempt, m_shouldFinish makes the next CheckInput report ShouldFinish.
 */
using System.Collections.Generic;
using System.Linq;
using ExtensionMethods;
using DrateLix.Commands;
using DrateLix.Lenses;
using DrateLix.Roads;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Builders.Terminals
{
	using DrateLix.Terminal.Commands;

	public abstract class TerminalBuilderTool : Tool, ITopPanelTool
	{
		protected TerminalBuilder m_builder;
		protected CommandManager m_commandManager;
		protected UIController m_uiController;
		protected bool m_shouldFinish;
		protected TerminalBuilderStencil m_stencil;

		private bool m_toolTipShowed;

		protected TerminalBuilderTool(TerminalBuilder builder)
		{
			m_builder = builder;
			m_commandManager = DependencyResolver.Get<CommandManager>(true);
			m_uiController = DependencyResolver.Get<UIController>(true);
		}

		public override void Start(IInputManager manager)
		{
			base.Start(manager);
			m_uiController.augmentationHelper.gameObject.SetActive(true);
		}

		public override void Finish()
		{
			base.Finish();
			m_uiController.augmentationHelper.gameObject.SetActive(false);
			Hide();
			m_stencil.Reset();
		}

		public override void Cancel()
		{
			base.Cancel();
            m_uiController.DiscardSelectedTopPanelButton();
		}

		protected abstract void ShowStencil(Vector3 position);

		/// <summary>
		/// The isActive guard makes repeated activation a no-op. Objects without an IShapedObject
		/// and obstacles without a shape are skipped when building the blocker list.
		/// </summary>
		public override void Activate(IInputManager manager)
		{
			if (isActive) return;

			m_builder.HighlightCorners();
			m_uiController.ShowTerminalConstructionHelper(true);

			TerminalBuilderSetup.ActiveFloorHasChangedEvent += ActiveFloorHasChangedEvent;
			base.Activate(manager);
			ShowStencil(worldPosition);

			var roadBuilderManager = DependencyResolver.Get<NewRoadBuilderManager>(true);
			roadBuilderManager.ShowAdditionalLayers(true);

			LenseManager.Activate<SpacingAreaLense>(x =>
			{
				x.SetupForRoadAreas();
			});

			var blockerObjectsList = new List<Blocker>();
			var constructionManager = DependencyResolver.Get<ConstructionManager>(true);
			if(constructionManager != null)
			{
				for(var i = 0; i < constructionManager.m_objects.Count; i++)
				{
					var info = constructionManager.m_objects[i] as GameObjectInfo;
					if (info == null) continue;

					var obj = info.GetComponent<IShapedObject>();
					if(obj != null)
					{
						var objShape = obj.GetShape(ShapeLayer.Road);
						blockerObjectsList.Add(new Blocker(objShape, info.placementDestination));
					}
				}
			}

			if(roadBuilderManager != null)
			{
				var obstacles = roadBuilderManager.GetObstacles();
				foreach (var obstacle in obstacles)
				{
					var obstacleShape = obstacle.GetShape();
					if (obstacleShape == null) continue;

					blockerObjectsList.Add(new Blocker(obstacleShape, GameObjectInfo.PlacementDestination.apron));
				}
			}
			
			m_builder.blockerObjects = blockerObjectsList;
		}

		public override void Deactivate()
		{
			if (!isActive) return;

			base.Deactivate();
			LenseManager.Deactivate<SpacingAreaLense>();
			DependencyResolver.Get<NewRoadBuilderManager>(true).ShowAdditionalLayers(false);

			m_builder.HideCornersHighlighting();
			m_builder.blockerObjects = null;
			m_uiController.augmentationHelper.gameObject.SetActive(false);
			TerminalBuilderSetup.ActiveFloorHasChangedEvent -= ActiveFloorHasChangedEvent;

			m_uiController.ShowTerminalConstructionHelper(false);
			HideStencil();
		}

		private void ActiveFloorHasChangedEvent(int floor)
		{
		}

		/// <summary>
		/// A right click after starting first tries to pop a corner or phase and finishes only when
		/// nothing could be popped. Before starting, a right click cancels. A successful pop still
		/// falls through to the left-click test, which cannot fire once started.
		/// </summary>
		public override InputPhase CheckInput()
		{
			if (m_shouldFinish)
			{
				m_shouldFinish = false;
				return InputPhase.ShouldFinish;
			}

			if (m_inputManager.GetMouseButtonDown(1))
			{
				if (started)
				{
					if (m_stencil == null || !m_stencil.TryPopCorner())
					{
						return InputPhase.ShouldFinish;
					}
				}
				else
				{
					return InputPhase.ShouldCancel;
				}
			}

			if (m_inputManager.GetMouseButtonDown(0) && !started && !m_stencil.IsStartPositionValid(worldInput).error)
			{
				return InputPhase.CanStart;
			}

			return InputPhase.NoInput;
		}

		public override void UpdateCursor(bool isOverUI)
		{
			base.UpdateCursor(isOverUI);
			MoveStencil(worldPosition);
			var result = m_stencil.IsStartPositionValid(worldInput);
			if (!result.error)
			{
				Available();
			}
			else
			{
				Unavailable(result);
			}
		}

		/// <summary>
		/// Compares the first wall (corner 0 to 1) with the closing wall (last to second-to-last).
		/// Mathf.DeltaAngle returns the shortest difference in degrees, so angles 10 and 25 with an
		/// allowed value of 30 give 15, which is below 30 and returns the error.
		/// </summary>
		protected virtual ErrorResult CheckAngles()
		{
			var count = m_stencil.room.corners.Count;
			var line1 = new Line(m_stencil.room.corners[0].position, m_stencil.room.corners[1].position);
			var line2 = new Line(m_stencil.room.corners[count - 1].position, m_stencil.room.corners[count - 2].position);
			if (Mathf.Abs(Mathf.DeltaAngle(line1.angle, line2.angle)) < m_builder.contentProvider.AllowedAngleBetweenLines)
			{
				return new ErrorResult(true, BuilderErrors.AngleLimitOnIntersectionError);
			}
			return ErrorResult.NoError;
		}

		/// <summary>
		/// The first loop checks every edge, including the wrap from the last corner to corner 0,
		/// against a minimum length of 5. The wrap alone may be near zero, because a closed shape
		/// repeats its first point. The second loop rejects existing terminal corners lying within
		/// 4.99 of the stencil's last wall line, unless they sit at that line's end (t near 1).
		/// </summary>
		protected virtual ErrorResult CheckDistances()
		{
			for (var i = 0; i < m_stencil.room.corners.Count; i++)
			{
				var corner = m_stencil.room.corners[i];
				var corner1 = m_stencil.room.corners[(i + 1) % m_stencil.room.corners.Count];
				var dist = Vector3.Distance(corner.position, corner1.position);
				if (dist < 5f)
				{
					if (Mathf.Abs(dist) < 0.01f && i == m_stencil.room.corners.Count - 1)
					{
						continue;
					}
					return new ErrorResult(true, LocalizationManager.GetLocalized("TOO_SHORT_DISTANCE_ERROR"));
				}
			}

			foreach (var terrain in m_builder.terminals)
			{
				for (var i = 1; i < terrain.corners.Count; i++)
				{
					var corner = terrain.corners[i];
					if (m_stencil.room.corners.Contains(corner))
					{
						continue;
					}

					var line = m_stencil.room.walls.Last().lineData.targetLine;
					var point = line.GetClosestPointToPoint(corner.position);
					if (Mathf.Abs(Vector3.Distance(m_stencil.room.corners[0].position, corner.position)) < 0.01f) continue; // it's ok to start a room with a connection with another 
					var t = line.GetT(point, true);
					if (Vector3.Distance(point, corner.position) < 4.99f && Mathf.Abs(t - 1) > 0.01f)
					{
						return new ErrorResult(true, BuilderErrors.WallTooCloseToCornerError);
					}
				}
			}

			return ErrorResult.NoError;
		}

		/// <summary>
		/// Angles are checked only once the shape is closed with more than two corners. The checks
		/// run in a fixed order and the first error found is returned.
		/// </summary>
		protected virtual ErrorResult CanBuildInternalCheck()
		{
			var errorResult = ErrorResult.NoError;
			if (m_stencil.room.corners.Count > 2 &&
				Vector3.Distance(m_stencil.room.corners[0].position, m_stencil.room.corners[m_stencil.room.corners.Count - 1].position) < 0.01f)
			{
				errorResult = CheckAngles();
				if (errorResult.error)
				{
					return errorResult;
				}
			}

			errorResult = CheckDistances();
			if (errorResult.error)
			{
				return errorResult;
			}

			errorResult = CheckIntersections();
			if (errorResult.error)
			{
				return errorResult;
			}

			return ErrorResult.NoError;
		}

		/// <summary>
		/// The stencil outline is tested against blockers of every destination first. When both
		/// ends snap onto existing geometry, each end is resolved to a corner. A wall at the end
		/// side gives its corner opposite c1 if it touches c1, and otherwise its corner1.
		/// </summary>
		private ErrorResult CheckIntersections()
		{
			if (m_stencil.room.corners.Count >= 2)
			{
				var roomPoly = new Shape(m_stencil.room.corners.Select(x => x.position.ToV2()).ToList());
				var placementDestinationMask = GameObjectInfo.PlacementDestination.all;
				if (m_builder.CheckIntersectionWithBlockers(roomPoly, false, placementDestinationMask))
				{
					Geometry.Utils.DrawPoly(roomPoly.mutablePoints, 0, Color.yellow, 1, true);
					return new ErrorResult(true, BuilderErrors.PolygonsIntersectionError);
				}

				var startSnapInfo = m_builder.SnapToNearest(null, m_stencil.room.corners.First().position, null, null, false);
				var endSnapInfo = m_builder.SnapToNearest(null, m_stencil.room.corners.Last().position, null, null, false);

				Corner c1 = null;
				Corner c2 = null;

				if (startSnapInfo.isSnapped && endSnapInfo.isSnapped)
				{
					switch (startSnapInfo.snappedObject)
					{
						case Corner snapColl:
							c1 = snapColl;
							break;
						case IWall wall:
							c1 = wall.corner1;
							break;
					}

					switch (endSnapInfo.snappedObject)
					{
						case Corner snapColl:
							c2 = snapColl;
							break;
						case IWall wall:
							if (wall.corner1 == c1)
							{
								c2 = wall.corner2;
							}
							else if (wall.corner2 == c1)
							{
								c2 = wall.corner1;
							}
							else
							{
								c2 = wall.corner1;
							}
							break;
					}
					// Only distinct outer corners of existing terminals qualify. The combined
					// outline is then tested with terminal destinations masked out.
					if (c1 != null && c2 != null && c1 != c2 && c1.terminal.outerCorners.Contains(c1) && c2.terminal.outerCorners.Contains(c2))
					{
						roomPoly = GetOuterShape(c1, c2);
						placementDestinationMask = GameObjectInfo.PlacementDestination.all;
						placementDestinationMask &= ~GameObjectInfo.PlacementDestination.terminal;
						if (c1.terminal.builder.CheckIntersectionWithBlockers(roomPoly, true, placementDestinationMask))
						{
							Geometry.Utils.DrawPoly(roomPoly.mutablePoints, 0, Color.yellow, 1, true);
							return new ErrorResult(true, BuilderErrors.PolygonsIntersectionError);
						}
					}
				}
			}
			return ErrorResult.NoError;
		}

		/// <summary>
		/// Adds the stencil corners in reverse order, then walks the existing terminal to the right
		/// from firstCorner up to, but not including, lastCorner. Stencil A,B,C joined from c1
		/// through d to c2 gives C,B,A,c1,d. After 1000 steps the partial shape is logged and
		/// returned.
		/// </summary>
		private Shape GetOuterShape(Corner firstCorner, Corner lastCorner)
		{
			Corner c = null;
			var maxAttempts = 1000;
			var list = new Shape();
			for (var i = m_stencil.room.corners.Count - 1; i >= 0; i--)
			{
				var corner = m_stencil.room.corners[i];
				list.Add(corner.position.ToV2());
			}
			while (c != lastCorner)
			{
				if(--maxAttempts <= 0)
				{
					Debug.LogError("max attempts has been reached");
					return list;
				}
				if (c == null)
				{
					c = firstCorner;
				}
				list.Add(c.position.ToV2());
				c = c.terminal.NextCorner(c, Side.Right);
			}
			return list;
		}

		/// <summary>
		/// On an internal error the end still follows the cursor, but the cost helper is hidden.
		/// The end is not moved in the same frame as a left click.
		/// </summary>
		public override void Update(bool isOverUI)
		{
			base.Update(isOverUI);

			if (isOverUI) return;

			var errorResult = CanBuildInternalCheck();
			if (errorResult.error)
			{
				MoveEndOfStencil(worldPosition);
				ShowError(errorResult);
				m_uiController.augmentationHelper.gameObject.SetActive(false);
				return;
			}

			var result = m_stencil.CanBuild();
			m_uiController.augmentationHelper.gameObject.SetActive(true);
			m_uiController.augmentationHelper.UpdateFor(Input.mousePosition, m_stencil.area,
				result.cost, result.errorResult.Equals(BuilderErrors.NotEnoughMoneyErrorResult));

			// A click without errors either advances a phase that does not yet have to be built or
			// attempts the build. Any build attempt, whether it succeeds or is blocked, ends the
			// tool on the next CheckInput. With an error, the click can only advance the phase,
			// and only when keepToolWorking is set.
			if (m_inputManager.GetMouseButtonDown(0))
			{
				var hasNext = m_stencil.HasNextPhase();
				if (!result.errorResult.error)
				{
					if (hasNext && !result.hasToBuild)
					{
						m_stencil.NextPhase();
						return;
					}
					var command = new BuildCommand(result.typeId, result.stencilRoomEntity);
					CommandBlocker blocker;
					if (m_commandManager.CheckCommand(command, out blocker))
					{
						m_commandManager.ExecuteCommand(command);
						m_builder.HighlightCorners();
					}
					else
					{
						m_commandManager.failedCommand = command;
						Debug.LogError("Couldn't build terminal " + blocker.description);
						m_commandManager.failedCommand = null;
					}
					m_shouldFinish = true;
					return;
				}

				if (result.keepToolWorking)
				{
					if (hasNext && !result.hasToBuild)
					{
						m_stencil.NextPhase();
						return;
					}
				}
			}
			else
			{
				MoveEndOfStencil(worldPosition);
				ShowError(result.errorResult, result.keepToolWorking);
			}
		}

		/// <summary>
		/// No error shows green, an error that keeps the tool working shows blue, and any other
		/// error shows red with a tooltip.
		/// </summary>
		private void ShowError(ErrorResult errorResult, bool keepWorking = false)
		{
			if (errorResult.error)
			{
				if (keepWorking)
				{
					Continue(errorResult);
					return;
				}
			}
			else
			{
				Available();
				return;
			}
			Unavailable(errorResult);
		}

		private void Available()
		{
			HideToolTip();
			SetStencilState(ConstructionStencilState.Available);
		}

		private void Unavailable(ErrorResult errorResult)
		{
			ShowToolTip(errorResult);
			SetStencilState(ConstructionStencilState.Unavailable);
		}

		private void Continue(ErrorResult errorResult)
		{
			ShowToolTip(errorResult);
			SetStencilState(ConstructionStencilState.Continue);
		}

		/// <summary>
		/// The tooltip appears only while the pointer is off the UI, and the flag lets HideToolTip
		/// call the UI just once per shown tooltip.
		/// </summary>
		private void ShowToolTip(ErrorResult errorResult)
		{
			if (!InputManager.IsOverUI())
			{
				m_toolTipShowed = true;
				m_uiController.ShowToolTip(errorResult.errorDescription, 0);
			}
			else
			{
				HideToolTip();
			}
		}

		private void HideToolTip()
		{
			if (m_toolTipShowed)
			{
				m_toolTipShowed = false;
				m_uiController.HideToolTip();
			}
		}

		protected void HideStencil()
		{
			Hide();
			if (m_stencil != null)
			{
				m_stencil.Destroy();
				m_stencil = null;
			}
		}

		private void SetStencilState(ConstructionStencilState state)
		{
			m_stencil.SetState(state);
		}

		private bool IsStencilAvailable()
		{
			return m_stencil.state == ConstructionStencilState.Available;
		}

		private void Hide()
		{
		}

		protected void MoveEndOfStencil(Vector3 endPosition)
		{
			m_stencil.MoveEnd(endPosition);
		}

		protected void MoveStencil(Vector3 position)
		{
			m_stencil.MoveStencil(position);
		}

		public string GetToolTipFor(string itemName)
		{
			return LocalizationManager.GetLocalized(itemName);
		}

		/// <summary>
		/// The item name is ignored: every item is priced at the builder's square cost.
		/// </summary>
		public float GetPriceFor(string itemName)
		{
			return GetCost();
		}

		private float GetCost()
		{
			return m_builder.GetSquareCost();
		}
	}
}
