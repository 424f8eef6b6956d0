/*
 * Draggable marker for one contract on DayProgressPanel, which creates it and calls Setup with the
 * panel, the contract and the job type. While it is dragged, the panel moves it along to the mouse
 * x. On drop it makes the panel commit the new time and hide the red zone, then refreshes its
 * warning. Hovering relays selection to the contracts list. The warning icon and tooltip appear
 * when the contract's next delivery is more than 24 hours after now.
 */
using AK.Wwise;
using DrateLix;
using DrateLix.Commands;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SuppliesManagement
{
    public class DayProgressPanelContract : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField]
        private SpriteListObject                    m_contractIcons;
        [SerializeField]
        private SpriteListObject                    m_contractSelectedIcons;
        [SerializeField]
        private SpriteListObject                    m_supplierIcons;
        [SerializeField]
        private Image                               m_contractTypeIcon;
        [SerializeField]
        private Image                               m_supplierIcon;
        [SerializeField]
        private Image                               m_warningIcon;
        [SerializeField]
        private UI.ToolTipDescription     m_tooltip;
        private DayProgressPanel                    m_panel;
        private ResourceContract                    m_contract;
        private JobType                             m_jobType;

        /// <summary>
        /// OnEnable can run before Setup; UpdateWarning then returns early because m_contract is
        /// still null.
        /// </summary>
        private void OnEnable()
        {
            UpdateWarning();
        }

        public void Setup(DayProgressPanel panel, ResourceContract contract, JobType jobType)
        {
            this.m_jobType = jobType;
            m_panel = panel;
            m_contract = contract;
            // Sprites are looked up by the contract type's enum name and by the supplier name.
            m_contractTypeIcon.sprite = m_contractIcons.GetSpriteForName(contract.settings.type.ToString());
            m_supplierIcon.sprite     = m_supplierIcons.GetSpriteForName(contract.settings.supplierName);
            UpdateWarning();
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            m_panel.ShowRedZone();   
        }

        public void OnDrag(PointerEventData eventData)
        {
            UpdatePosition();
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            // One last move so the committed time matches the final mouse x.
            UpdatePosition();
            m_panel.ChangeContract(m_contract);
            m_panel.HideRedZone();
            UpdateWarning();
        }

        private void UpdatePosition()
        {
            // Reads Input.mousePosition rather than eventData.
            m_panel.ApplyPosition(this, Input.mousePosition.x);
        }

        /// <summary>
        /// Leaves the icon unchanged when there is no contract or no next delivery.
        /// </summary>
        private void UpdateWarning()
        {
            if (m_contract == null)
            {
                return;
            }
            ResourceContractManager.ActiveDeliveryInfo next = DependencyResolver.Get<ResourceContractManager>().GetData(m_jobType).GetNextDate(m_contract);
            if (next == null)
            {
                return;
            }
            // E.g. a next delivery 30 hours after now shows the warning; one 5 hours away hides
            // the icon, clears the title and hides any open tooltip.
            var differenceToDelivery = next.deliveryTime - TimeManager.Now;
            bool showWarning = differenceToDelivery.TotalHours > 24;
            m_warningIcon.gameObject.SetActive(showWarning);
            m_tooltip.title = showWarning ? LocalizationManager.GetLocalized("DELIVERY_WILL_BE_EXECUTED_ON_THE_NEXT_DAY_TOOLTIP") : string.Empty;
            if (!showWarning)
            {
                DependencyResolver.Get<UIController>().HideToolTip();
            }
        }

        /// <summary>
        /// Select and Deselect swap between the normal and selected sprite lists, keyed by contract
        /// type, and need Setup to have run first.
        /// </summary>
        public void Deselect()
        {
            m_contractTypeIcon.sprite = m_contractIcons.GetSpriteForName(m_contract.settings.type.ToString());
        }

        public void Select()
        {
            m_contractTypeIcon.sprite = m_contractSelectedIcons.GetSpriteForName(m_contract.settings.type.ToString());
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Passes false so the panel forwards the highlight to the list view.
            m_panel.SelectContract(m_contract, false);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            m_panel.DeselectContract(m_contract, false);
        }
    }
}
