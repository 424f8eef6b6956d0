/*
 * Draws one day as a horizontal timeline for a single job type, with one draggable marker per
 * signed non-instant contract placed at its delivery time and a line that follows the current time
 * of day. ShowWithJobType must run before the object is enabled, because OnEnable fetches that job
 * type's contract data, subscribes to its change event and builds the markers from it. Positions
 * map linearly, x = panel width × hours / 24, and drags snap to steps of m_relativeInterval hours,
 * which SetupDeliveryIntervalType sets. When a marker is dropped it calls ChangeContract, which
 * turns its x back into a time of day and runs a ChangeContractCommand if the command manager
 * allows it. The command's Changed event then moves the marker through UpdatePosition.
 */
using System;
using System.Collections.Generic;
using AK.Wwise;
using DrateLix;
using DrateLix.Commands;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace SuppliesManagement
{
    public class DayProgressPanel : MonoBehaviour
    {
        [SerializeField]
        private DayProgressPanelContract  m_contractPrefab;
        [SerializeField]
        private Transform                 m_currentTimeLine;
        [SerializeField]
        private Image                     m_hourLinePrefab;
        [SerializeField]
        private Image                     m_redZone;
        [SerializeField]
        private SupplyContractsView       m_supplyContractsViewPanel;
        /// <summary>
        /// Set in OnEnable, and OnDisable unsubscribes from it, so OnDisable relies on OnEnable
        /// having run first.
        /// </summary>
        private ResourceContractManager.Data                        resourceContractData;
        /// <summary>
        /// Markers keyed by contract id; CreateContract uses Add, so a second marker for the same
        /// id throws.
        /// </summary>
        private Dictionary<ulong, DayProgressPanelContract>         m_contractItems = new Dictionary<ulong, DayProgressPanelContract>();
        private RectTransform                                       m_rectTransform;
        private JobType                                             m_jobType;
        /// <summary>
        /// Snap step as a fraction of an hour, e.g. a 15 minute interval gives 0.25; it stays 0
        /// until SetupDeliveryIntervalType is called.
        /// </summary>
        private float                                               m_relativeInterval;

        /// <summary>
        /// Interval15 uses 15 minutes; System splits the day into twice as many steps as there are
        /// time slot settings, with integer division, e.g. 1440 minutes and 24 settings give 1440 /
        /// 48 = 30 minutes, and zero settings divide by zero.
        /// </summary>
        public void SetupDeliveryIntervalType(DeliveryIntervalType deliveryIntervalType)
        {
            int interval;
            switch(deliveryIntervalType)
            {
                case DeliveryIntervalType.Interval15:
                    interval = 15;
                    break;
                case DeliveryIntervalType.System:
                    interval = UI.Day.MinutesInADay / (DependencyResolver.Get<OperationalManager>().timeSlotSettings.Count * 2);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(deliveryIntervalType), deliveryIntervalType, null);
            }
            // Converts minutes to hours: 1 / (60 / 30) = 0.5.
            m_relativeInterval = 1 / (60 / (float) interval);
        }

        /// <summary>
        /// Only stores the job type; it takes effect on the next OnEnable.
        /// </summary>
        public void ShowWithJobType(JobType jobType)
        {
            this.m_jobType = jobType;
        }

        protected void Awake()
        {
            // The template child is hidden so only its clones show; those clones start inactive
            // and CreateContract activates them.
            m_contractPrefab.gameObject.SetActive(false);
            m_rectTransform =  transform as  RectTransform;
            // Places the time line before the first Update so it never shows at its authored
            // position.
            UpdateCurrentTime();
        }

        protected void Start()
        {
            SetupHourLines();
            // Rebuilds the markers a second time, destroying the ones OnEnable created.
            SetupContracts();
            m_redZone.gameObject.SetActive(false);
        }

        private void SetupHourLines()
        {
            // Line i sits at fraction (i + 1) / 24 of the width, minus 0.5 because the anchored
            // position is measured from the centre: i = 11 lands at 0 (the middle) and i = 23 at
            // half the width (the right edge).
            float xMax = 1 / 24f;
            for (int i = 0; i < 24; i++)
            {
                RectTransform    hourLine = Instantiate(m_hourLinePrefab, transform).transform as RectTransform;
                hourLine.anchoredPosition = new Vector2(m_rectTransform.rect.size.x * (xMax * (i + 1) - 0.5f), hourLine.anchoredPosition.y);
            }
            // Hides the template only after cloning, so the clones stay active.
            m_hourLinePrefab.gameObject.SetActive(false);
        }

        protected void OnEnable()
        {
            resourceContractData = DependencyResolver.Get<ResourceContractManager>().GetData(m_jobType);
            resourceContractData.contractHasBeenChanged += ContractHasBeenChanged;
            SetupContracts();
        }
        
        protected void OnDisable()
        {
            resourceContractData.contractHasBeenChanged -= ContractHasBeenChanged;
        }

        private void ContractHasBeenChanged(ResourceContract resourceContract, ContractChangeType changeType)
        {
            // Instant contracts never get markers.
            if (resourceContract.settings.type == ContractType.Instant)
            {
                return;
            }
            switch (changeType)
            {
                case ContractChangeType.Signed:
                    CreateContract(resourceContract);
                    break;
                case ContractChangeType.Cancelled:
                    DestroyContract(resourceContract);
                    break;
                case ContractChangeType.Changed:
                    UpdatePosition(resourceContract);
                    break;
            }
        }

        private void SetupContracts()
        {
            foreach (DayProgressPanelContract item in m_contractItems.Values)
            {
                Destroy(item.gameObject);
            }
            m_contractItems.Clear();
            // Only signed contracts are drawn; the dictionary was just cleared, so Add cannot hit
            // a duplicate here.
            foreach (ResourceContract resourceContract in resourceContractData.signedContracts)
            {
                CreateContract(resourceContract);
            }
        }

        private void CreateContract(ResourceContract resourceContract)
        {
            DayProgressPanelContract contractItem = Instantiate(m_contractPrefab, transform);
            contractItem.gameObject.SetActive(true);
            // Must be registered before UpdatePosition, which looks the marker up by id.
            m_contractItems.Add(resourceContract.id, contractItem);
            UpdatePosition(resourceContract);
            contractItem.Setup(this, resourceContract, m_jobType);
        }

        private void DestroyContract(ResourceContract resourceContract)
        {
            // An id with no marker throws KeyNotFoundException.
            Destroy(m_contractItems[resourceContract.id].gameObject);
            m_contractItems.Remove(resourceContract.id);
        }

        public void ChangeContract(ResourceContract resourceContract)
        {
            // The dropped x is snapped to a time; the right edge gives 24, which is mapped to 0 so
            // the resulting TimeSpan is a time of day and not a full day.
            float timeForPosition = GetTimeForPosition(m_contractItems[resourceContract.id].transform.localPosition.x);
            TimeSpan timeSpan = TimeSpan.FromHours(timeForPosition == 24 ? 0 : timeForPosition);

            CommandManager commandManager = DependencyResolver.Get<CommandManager>();
            ICommand        cmd = new ChangeContractCommand(resourceContract.id, timeSpan, m_jobType);
            // If the check fails the command is skipped and the marker is not moved back here.
            if (commandManager.CheckCommand(cmd, out CommandBlocker _))
            {
                commandManager.ExecuteCommand(cmd);
            }
        }

        private void UpdatePosition(ResourceContract resourceContract)
        {
            Vector3 position = m_contractItems[resourceContract.id].transform.localPosition;
            position.x                                               = GetPositionForTime(resourceContract.deliveryTime);
            m_contractItems[resourceContract.id].transform.localPosition = position;
        }

        /// <summary>
        /// Subtracts 24 only once, e.g. 26 hours becomes 2 and lands at width × 2 / 24; exactly 24
        /// stays at the right edge.
        /// </summary>
        private float GetPositionForTime(TimeSpan timeSpan)
        {
            double totalHours = timeSpan.TotalHours;
            if (totalHours > 24)
            {
                totalHours -= 24;
            }
            return m_rectTransform.rect.size.x * ((float ) totalHours / 24);
        }

        /// <summary>
        /// Converts the mouse x to panel-local space, clamps it to [0, width] and rounds it to a
        /// multiple of the snap width: with width 960 and 0.25 h steps, minutePosition = 960 / 24 ×
        /// 0.25 = 10, so x = 123 becomes 120.
        /// </summary>
        public void ApplyPosition(DayProgressPanelContract contractItem, float mouseX)
        {
            float screenPosition = m_rectTransform.InverseTransformPoint(mouseX, 0, 0).x;
            float minutePosition = m_rectTransform.rect.size.x / 24 * m_relativeInterval;
            Vector3 position  = contractItem.transform.localPosition;
            if (screenPosition > m_rectTransform.rect.size.x)
            {
                screenPosition = m_rectTransform.rect.size.x;
            }
            if (screenPosition < 0)
            {
                screenPosition = 0;
            }
            position.x = Mathf.Round(screenPosition / minutePosition) * minutePosition;
            contractItem.transform.localPosition =   position;
        }

        /// <summary>
        /// Inverse of GetPositionForTime with snapping: with width 960, x = 120 gives 3 hours, and
        /// 3 / 0.25 = 12 steps, so 3.0.
        /// </summary>
        public float GetTimeForPosition(float positionX)
        {
            float totalTime = positionX / m_rectTransform.rect.size.x * 24;
            float interval  = m_relativeInterval;
            return Mathf.Round(totalTime / interval) * interval;
        }

        protected void Update()
        {
            UpdateCurrentTime();
        }

        /// <summary>
        /// The red zone is moved to the same x as the current time line every frame.
        /// </summary>
        private void UpdateCurrentTime()
        {
            Vector3 position = m_currentTimeLine.localPosition;
            position.x                = GetPositionForTime(TimeManager.Now.TimeOfDay);
            m_currentTimeLine.localPosition       =  position;
            m_redZone.gameObject.transform.localPosition = position;
        }

        /// <summary>
        /// The flag picks the side that acts: true highlights this panel's own marker and ignores
        /// ids without one; false forwards to the list view with false, so the call does not bounce
        /// back.
        /// </summary>
        public void SelectContract(ResourceContract resourceContract, bool onProgressPanel)
        {
            if (onProgressPanel)
            {
                if (m_contractItems.TryGetValue(resourceContract.id, out DayProgressPanelContract contractItem))
                {
                    contractItem.Select();
                }
            }
            else
            {
                m_supplyContractsViewPanel.SelectContract(resourceContract, false);
            }
        }

        public void DeselectContract(ResourceContract resourceContract, bool onProgressPanel)
        {
            if (onProgressPanel)
            {
                if (m_contractItems.TryGetValue(resourceContract.id, out DayProgressPanelContract contractItem))
                {
                    contractItem.Deselect();
                }            
            }
            else
            {
                m_supplyContractsViewPanel.DeselectContract(resourceContract, false);
            }
        }

        public void ShowRedZone()
        {
            m_redZone.gameObject.SetActive(true);
        }

        public void HideRedZone()
        {
            m_redZone.gameObject.SetActive(false);
        }
    }
}
