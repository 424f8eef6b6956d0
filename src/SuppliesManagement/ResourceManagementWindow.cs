/*
 * Window for managing the supplies of one job type, holding general information, an operations
 * view and a new-contract sub-window. On enable it passes its delivery interval type to every
 * child, and a close request first closes an open new-contract sub-window.
 */
using DrateLix.Commands;
using UnityEngine;
using DrateLix.Game.Staff;
using DrateLix.Utilities;

namespace SuppliesManagement
{
    public class ResourceManagementWindow : Window, IObjectInfoWindow
    {
        [SerializeField] private GeneralInformation m_generalInformation;
        [SerializeField] private OperationView m_operationView;
        [SerializeField] private NewContractWindow m_newContractWindow;
        [SerializeField] private DeliveryIntervalType m_deliveryIntervalType;
        
        public JobType jobType;

        protected override void OnEnable()
        {
            base.OnEnable();
            // SetupDeliveryIntervalType goes to all children, inactive ones included, so panels
            // hidden at this moment also receive the interval type.
            MessengerExtensions.MessengerThatIncludesInactiveElements.SendMessageToAll(gameObject, "SetupDeliveryIntervalType", new object[] { m_deliveryIntervalType });
        }

        public override bool ShouldCloseWindow()
        {
            // A close request while the new-contract sub-window is open closes only that
            // sub-window and keeps this one; the next request closes the window.
            if (m_newContractWindow.gameObject.activeSelf)
            {
                m_newContractWindow.Close();
                return false;
            }
            else
            {
                return true;
            }
        }

        public override void WindowStatusChanged(bool isActive)
        {
        }

        public override void WindowWillBeClosed()
        {
        }

        public bool ShowInfoFor(IClickableObject obj)
        {
            // Answers true for any object, as IsShowingInfoFor below does.
            return true;
        }

        public bool IsShowingInfoFor(IClickableObject obj)
        {
            return true;
        }

        public bool isClosed => !gameObject.activeSelf;

        public void ShowWithJobType(JobType jobType)
        {
            // Only stores the job type; nothing here passes it on to the child views.
            this.jobType = jobType;
        }
    }
}
