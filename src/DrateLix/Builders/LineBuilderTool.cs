/*
 * Drives interactive placement of line objects: a stencil follows the cursor, and its start is
 * validated while hovering. Once placement has started, the stencil's end follows the cursor, and
 * each accepted left click builds a segment. CheckInput turns mouse input into input phases and
 * only raises a flag for building. The next Update consumes that flag, so building happens in
 * Update after validation. Activate creates the stencil and Deactivate destroys it, so the cursor
 * and update methods need the tool to be active. Objects under either end are notified when that
 * end snaps to them and told null when it leaves; costs come from the subclass's GetCost.
 */
using System.Collections.Generic;
using UnityEngine;
using DrateLix.Attributes;
using DrateLix.Commands;
using DrateLix.Utilities;

namespace DrateLix.Builders
{
    public abstract class LineBuilderTool<TLineContentProvider, TLineObjectContent, TLineObject, TLineEntity> : Tool where TLineContentProvider : LineContentProvider<TLineObjectContent> where TLineObjectContent : LineObjectContent where TLineObject : LineObject where TLineEntity : LineObject.LineObjectEntity
    {
        protected FinanceManager m_financeManager;

        protected CommandManager m_commandManager;

        protected UIController m_uiController;
        
        protected LineObjectStencyl<TLineContentProvider, TLineObjectContent, TLineObject, TLineEntity> m_stencyl;

        protected ILineBuilder<TLineContentProvider, TLineObjectContent, TLineObject, TLineEntity> m_lineBuilder;
        /// <summary>
        /// Created lazily on first read by the subclass's GetLineBuilder. ShowStencyl reads this
        /// property, which is what makes m_lineBuilder non-null before Activate and Deactivate use
        /// the field directly.
        /// </summary>
        public ILineBuilder<TLineContentProvider, TLineObjectContent, TLineObject, TLineEntity> lineBuilder
        {
            get
            {
                if (m_lineBuilder == null)
                {
                    m_lineBuilder = GetLineBuilder();
                }
                return m_lineBuilder;
            }
        }

        protected abstract ILineBuilder<TLineContentProvider, TLineObjectContent, TLineObject, TLineEntity> GetLineBuilder();

        /// <summary>
        /// Set by CheckInput on an accepting left click. Update clears it after trying to build,
        /// whether or not validation let the build happen.
        /// </summary>
        private bool m_needBuildSegment;

        /// <summary>
        /// Set by Update right after a segment is built. The next left click only clears it instead
        /// of queuing another build, and any CheckInput that reaches its final return also clears
        /// it.
        /// </summary>
        private bool m_built;

        /// <summary>
        /// Filled from the "roadType" parameter in SetupWithParameters; used both to create the
        /// stencil and to price the line.
        /// </summary>
        protected TypeId m_typeId;
        protected virtual TypeId typeId => m_typeId;

        public LineBuilderTool()
        {
            // All three services are resolved once here, so they must be registered with
            // DependencyResolver before the tool is constructed.
            m_financeManager = DependencyResolver.Get<FinanceManager>();
            m_commandManager = DependencyResolver.Get<CommandManager>();
            m_uiController = DependencyResolver.Get<UIController>();
        }
        public override InputPhase CheckInput()
        {
            // Runs on every input check before any early return, so snapping is on exactly while
            // the ignore-snapping key is not held.
            Global.useSnapping = !m_inputManager.GetKey(Classes.Core.Input.Binding.KeyActions.IgnoreSnapping);

            if (m_inputManager.GetMouseButtonDown(1))
            {
                SoundManager.mainAudio.PlaySound("Play_UI_Switch");
                // A right click ends an in-progress line (keeping what was built) or cancels the
                // tool when nothing was started.
                return started ? InputPhase.ShouldFinish : InputPhase.ShouldCancel;
            }

            if (m_inputManager.GetMouseButtonDown(0))
            {
                // The stencil's state was set by the last UpdateCursor or Update, so whether a
                // click is accepted depends on the previous frame's validation.
                bool isStencylAvailable = IsStencylAvailable();

                if (started && isStencylAvailable)
                {
                    if (m_built)
                    {
                        m_built = false;
                        return InputPhase.NoInput;
                    }

                    // Only a request is recorded here; Update revalidates with CanBuildStencyl
                    // before calling BuildSegment.
                    m_needBuildSegment = true;
                    return InputPhase.NoInput;
                }
                else if (isStencylAvailable)
                {
                    SoundManager.mainAudio.PlaySound("Play_Place_Road");
                    // First accepted click: the stencil start is fixed where it is and the tool
                    // can move into the started phase.
                    return InputPhase.CanStart;
                }
            }
            m_built = false;
            return InputPhase.NoInput;
        }

        public override void Start(IInputManager manager)
        {
            base.Start(manager);
            
            m_uiController.augmentationHelper.gameObject.SetActive(true);
        }

        public override void UpdateCursor(bool isOverUI)
        {
            base.UpdateCursor(isOverUI);

            // Before placement starts, the stencil's start tracks the cursor, receiving both the
            // snapped world position and the raw world input position.
            MoveStencil(worldPosition, m_inputManager.GetWorldInput().position);
            // Only the start point is judged here; the end and cost checks happen in Update once
            // the line is started.
            ErrorResult errorResult = IsStartPositionValid();
            if (!errorResult.error)
            {
                HideToolTip();
                SetStencylState(ConstructionStencilState.Available);
            }
            else
            {
                ShowToolTip(errorResult);
                SetStencylState(ConstructionStencilState.Unavailable);
            }

            UpdateStencils();
        }

        protected abstract float GetCost(TypeId typeId);
        /// <summary>
        /// The product is rounded up to a whole number. For example, length 12.3 at a unit cost of
        /// 2 gives 24.6, which becomes 25.
        /// </summary>
        private float CostOfLine(TypeId typeId, float length)
        {
            float costValue = GetCost(typeId);
            return Mathf.CeilToInt(length * costValue);
        }

        public override void Finish()
        {
            base.Finish();

            // Releases snap notifications on both ends and clears intersection previews before
            // hiding the length and cost helper.
            Hide();
            m_uiController.augmentationHelper.gameObject.SetActive(false);            
            m_stencyl.ResetIntersections(true);
        }

        public override void Cancel()
        {
            base.Cancel();

            m_uiController.DiscardSelectedTopPanelButton();
        }

        public override void Update(bool isOverUI)
        {
            base.Update(isOverUI);

            // Auxiliary guide lines are hidden every frame and only reappear if something shows
            // them again during this update.
            AuxiliaryLine.HideAll();

            // While started, only the end moves; the start stays where the accepting click left
            // it.
            MoveEndOfStencil(worldPosition, m_inputManager.GetWorldInput().position);
            // A queued build uses the same CanBuildStencyl checks as the preview. If they fail,
            // the click is simply dropped and m_built stays unchanged.
            if (m_needBuildSegment)
            {
                if (!CanBuildStencyl().error)
                {
                    BuildSegment();
                    m_built = true;
                }
                m_needBuildSegment = false;
            }
            else
            {
                // Intersections are rebuilt from scratch each frame so they match the current end
                // position before any checks run.
                m_stencyl.ResetIntersections();
                m_stencyl.UpdateIntersections();

                // Checks run in order (stencil and cost rules, intersection collisions, point
                // inside an intersection), and the first error found decides the tooltip text.
                ErrorResult isValid = CanBuildStencyl();
                if (!isValid.error)
                {
                    isValid = m_stencyl.CheckIntersectionsCollision();
                    if (!isValid.error)
                    {
                        isValid = m_stencyl.CheckIfPointInIntersection();
                        if (!isValid.error)
                        {
                            Available();
                        }
                    }
                    if (isValid.error)
                    {
                        Unavailable(isValid);
                    }
                }
                else if (isValid.error)
                {
                    // When the basic checks fail, intersection previews are fully cleared rather
                    // than left from the previous frame.
                    m_stencyl.ResetIntersections(true);
                    Unavailable(isValid);
                }

                // Cost and affordability are shown next to the mouse every frame, even when the
                // stencil is unavailable.
                float cost = CostOfLine(m_typeId, m_stencyl.length);
                m_uiController.augmentationHelper.UpdateFor(Input.mousePosition, m_stencyl.length, cost, m_financeManager.CanBuyItemWithCost(cost));
            }

            UpdateStencils();
        }

        private void Available()
        {
            HideToolTip();
            SetStencylState(ConstructionStencilState.Available);
        }

        private void Unavailable(ErrorResult errorResult)
        {
            ShowToolTip(errorResult);
            SetStencylState(ConstructionStencilState.Unavailable);
        }

        /// <summary>
        /// Tracks whether this tool opened the tooltip, so HideToolTip only closes a tooltip it
        /// showed itself.
        /// </summary>
        private bool m_toolTipShowed;

        private void ShowToolTip(ErrorResult errorResult)
        {
            // Over UI the error is not shown, and any tooltip from this tool is closed instead.
            if (!InputManager.IsOverUI())
            {
                m_toolTipShowed = true;
                m_uiController.ShowToolTip(errorResult.errorDescription);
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

        private void UpdateStencils()
        {
            m_stencyl.UpdateStencyl();
        }

        public override void Deactivate()
        {
            // Repeated calls are ignored; otherwise HideStencyl would run on an already-destroyed
            // stencil.
            if (!isActive)
            {
                return;
            }

            base.Deactivate();
            HideToolTip();
            m_uiController.augmentationHelper.gameObject.SetActive(false);
            Global.useSnapping = false;
            // Destroys the stencil and sets it to null, so cursor and update calls must not happen
            // again until Activate creates a new one.
            HideStencyl();
            m_lineBuilder.ShowAdditionalLayers(false);
        }

        protected abstract void BuildSegment();

        public override void Activate(IInputManager manager)
        {
            if (isActive)
            {
                return;
            }

            base.Activate(manager);
            // Reading lineBuilder inside ShowStencyl creates m_lineBuilder, which the next lines
            // use directly.
            ShowStencyl(m_typeId, worldPosition);
            Global.useSnapping = false;
            m_lineBuilder.ShowAdditionalLayers(true);
        }

        protected void ShowStencyl(TypeId typeId, Vector3 position)
        {
            // Each activation builds a fresh stencil for the current type id and moves its start
            // to the cursor straight away.
            m_stencyl = new LineObjectStencyl<TLineContentProvider, TLineObjectContent, TLineObject, TLineEntity>(lineBuilder, typeId, position);
            MoveStencil(position, m_inputManager.GetWorldInput().position);
        }

        protected void HideStencyl()
        {
            Hide();
            m_stencyl.Destroy();
            m_stencyl = null;
        }

        public void ResetStencyl()
        {
            m_stencyl.Reset();
        }

        private ErrorResult CanBuildStencyl()
        {
            // Checks run in a fixed order (stencil rules, affordability, end point inside the
            // world, whole shape inside the world), and the first failure is returned.
            ErrorResult errorResult = m_stencyl.CanBuild();
            if (errorResult.error)
            {
                return errorResult;
            }
            if (!m_financeManager.CanBuyItemWithCost(CostOfLine(m_typeId, m_stencyl.length)))
            {
                return BuilderErrors.NotEnoughMoneyErrorResult;
            }
            if (m_inputManager.IsOutsideTheWorld(m_stencyl.endSnapping.position))
            {
                return BuilderErrors.OutsideErrorResult;
            }
            if (m_inputManager.IsOutsideTheWorld(m_stencyl.GetShape()))
            {
                return BuilderErrors.OutsideErrorResult;
            }
            return ErrorResult.NoError;
        }

        private ErrorResult IsStartPositionValid()
        {
            // The start point and the whole stencil shape must both lie inside the world before
            // the stencil's own start rules are asked.
            if (m_inputManager.IsOutsideTheWorld(m_stencyl.startSnapping.position))
            {
                return BuilderErrors.OutsideErrorResult;
            }
            if (m_inputManager.IsOutsideTheWorld(m_stencyl.GetShape()))
            {
                return BuilderErrors.OutsideErrorResult;
            }
            ErrorResult errorResult = m_stencyl.IsStartPositionValid();
            return errorResult.error ? errorResult : ErrorResult.NoError;
        }

        private void SetStencylState(ConstructionStencilState state)
        {
            m_stencyl.SetState(state);
        }

        private bool IsStencylAvailable()
        {
            if (m_stencyl.state != ConstructionStencilState.Available)
            {
                return false;
            }
            return true;
        }

        private void Hide()
        {
            // Tells whatever each end is snapped to that the snap is gone, including any
            // overriding snapped object.
            if (m_stencyl.startSnapping.isSnapped)
            {
                m_stencyl.startSnapping.snappedObject.Snapped(null);
                m_stencyl.startSnapping.snapResult.overridedSnappedObject?.Snapped(null);
            }
            if (m_stencyl.endSnapping.isSnapped)
            {
                m_stencyl.endSnapping.snappedObject.Snapped(null);
                m_stencyl.endSnapping.snapResult.overridedSnappedObject?.Snapped(null);
            }
        }

        private void MoveEndOfStencil(Vector3 snappedPosition, Vector3 unsnappedPosition)
        {
            // The old snap target is released before moving, so a target the end leaves is told
            // null. The new target, if any, is then told about the end's SnappingInfo.
            if (m_stencyl.endSnapping != null && m_stencyl.endSnapping.isSnapped)
            {
                m_stencyl.endSnapping.snappedObject.Snapped(null);
                m_stencyl.endSnapping.snapResult.overridedSnappedObject?.Snapped(null);
            }
            m_stencyl.MoveEnd(snappedPosition, unsnappedPosition);
            if (m_stencyl.endSnapping.isSnapped)
            {
                m_stencyl.endSnapping.snappedObject.Snapped(m_stencyl.endSnapping);
                m_stencyl.endSnapping.snapResult.overridedSnappedObject?.Snapped(m_stencyl.endSnapping);
            }
        }

        private void MoveStencil(Vector3 snappedPosition, Vector3 unsnappedPosition)
        {
            if (m_stencyl.startSnapping != null && m_stencyl.startSnapping.isSnapped)
            {
                m_stencyl.startSnapping.snappedObject.Snapped(null);
                m_stencyl.startSnapping.snapResult.overridedSnappedObject?.Snapped(null);
            }
            m_stencyl.MoveStart(snappedPosition, unsnappedPosition);
            if (m_stencyl.startSnapping.isSnapped)
            {
                m_stencyl.startSnapping.snappedObject.Snapped(m_stencyl.startSnapping);
                m_stencyl.startSnapping.snapResult.overridedSnappedObject?.Snapped(m_stencyl.startSnapping);
            }
        }

        public override void SetupWithParameters(Dictionary<string, object> parameters)
        {
            base.SetupWithParameters(parameters);
            // Throws if "roadType" is missing from the parameters; the value's string form is
            // converted to a TypeId.
            m_typeId = (TypeId)parameters["roadType"].ToString();
        }

    }
}
