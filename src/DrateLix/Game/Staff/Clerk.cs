using System;
using Action = DrateLix.Game.Actions.Action;

namespace DrateLix.Game.Staff
{
    /// <summary>
    /// Office worker hired from the research window. A clerk brings the office's workflow through its
    /// settings' rewards and stays in its office: it takes no check point's requests and runs no action.
    /// </summary>
    public class Clerk : TerminalStaff
    {
        [Serializable]
        public class ClerkEntity : TerminalStaffEntity
        {
            public ClerkEntity(string prefabName, string settingsId) : base(prefabName, settingsId)
            {
            }
        }

        /// <summary>
        /// A clerk saves no action, so none is rebuilt on loading.
        /// </summary>
        protected override Action LoadAction(Action.ActionEntity actionEntity)
        {
            return null;
        }
    }
}
