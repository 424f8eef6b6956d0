/*
 * A serializable command that moves one terminal corner to a new position and charges for the
 * changed area. The terminal and the corner are stored as indices, which must still be valid when
 * the command executes.
 */
using System;
using DrateLix.Commands;
using DrateLix.Structures;
using DrateLix.Utilities;

namespace DrateLix.Terminal.Commands
{
    [Serializable]
    public class EditCommand : ICommand
    {
        int terminalIndex;
        int cornerIndex;
        SerializableVector3 newCornerPosition;
        float areaDiff;
        [NonSerialized]
        private Builders.Terminals.TerminalBuilder m_builder;
        [NonSerialized]
        private FinanceManager m_financeManager;
        public EditCommand(int terminalIndex , int cornerIndex , SerializableVector3 newCornerPosition, float areaDiff)
        {
            this.terminalIndex = terminalIndex;
            this.cornerIndex = cornerIndex;
            this.newCornerPosition = newCornerPosition;
            this.areaDiff = areaDiff;
            RecheckManagers();
        }
        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            RecheckManagers();
            reason = CommandBlocker.NoBlockers;
            return true;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            RecheckManagers();

            // Indices are looked up at execution time; an index out of range throws.
            m_builder.terminals[terminalIndex].corners[cornerIndex].position = newCornerPosition;

            SoundManager.mainAudio.PlaySound("Play_Place_Road");
            // The cost is the area difference times the per-square cost, for example 12 × 5 = 60,
            // booked as construction.
            m_financeManager.WithdrawFunds(areaDiff * m_builder.GetSquareCost(), FinanceManager.ExpenceCategory.Construction, false);
             // Redundant corners are removed after the move, so the cleanup sees the new position.
             m_builder.terminals[terminalIndex].RemoveAllRedundantCorners();
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
        }
        
        void RecheckManagers()
        {
            // The builder and the finance manager are resolved lazily, as neither is serialized.
            if (m_builder == null)
            {
                m_builder = DependencyResolver.Get<Builders.Terminals.TerminalBuilder>();
            }
            if (m_financeManager == null)
            {
                m_financeManager = DependencyResolver.Get<FinanceManager>();
            }
        }
    }
}
