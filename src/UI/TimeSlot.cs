/*
 * Shows one flight as a bar: assigning data stores the record and calls UpdateData, which fills
 * name, price, class colour, logo, services, attempts and width. Width is duration times
 * ScheduleWindow.PixelsPerMinute, so 90 minutes at 2 pixels per minute would give 180. The lock,
 * next-day, updated, hint and lock-description setters each change one marker and are not reset by
 * UpdateData, so they persist when the data changes.
 */
using Settings;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    /// <summary>
    /// A flight's bar in the schedule table, the unscheduled rack and the previous-day view. It is
    /// as wide as the flight stays on the ramp, coloured by airline class, and shows either the
    /// airline's logo or the flight's services.
    /// </summary>
    public class TimeSlot : MonoBehaviour
    {
        /// <summary>
        /// Only ErrorMessage shows the error marker; None and NextDay both hide it.
        /// </summary>
        public enum HintType
        {
            None,
            ErrorMessage,
            NextDay
        }

        /// <summary>
        /// Stored in Data but not read by this component.
        /// </summary>
        public enum Type
        {
            Normal,
            Undraggable
        }

        public class Data
        {
            public FlightSettings flightSettings;
            public Type type;
            public string price;
            public AirlineClass colorType;
            public string airLineName;
            public string flightId;
            /// <summary>
            /// Minutes on the ramp.
            /// </summary>
            public int duration;
            public int attemptsLeft;
            public bool showAttempts;
            public bool shouldShowExtendedDuration;

            /// <summary>
            /// multiAirline and afterTime are not kept; of extendedDuration only whether it is
            /// above zero is kept.
            /// </summary>
            public Data(FlightSettings flightSettings, Type type, string price, AirlineClass colorType, bool multiAirline,
                string airLineName, string flightId, int duration, int attemptsLeft = 0, int afterTime = 0,
                bool showAttempts = false, int extendedDuration = 0)
            {
                this.flightSettings = flightSettings;
                this.type = type;
                this.price = price;
                this.colorType = colorType;
                this.airLineName = airLineName;
                this.flightId = flightId;
                this.duration = duration;
                this.attemptsLeft = attemptsLeft;
                this.showAttempts = showAttempts;
                shouldShowExtendedDuration = extendedDuration > 0;
            }
        }

        [SerializeField] private TMP_Text m_flightName;
        [SerializeField] private TMP_Text m_price;
        [SerializeField] private TMP_Text m_attempts;
        [SerializeField] private TMP_Text m_lockDescription;
        [SerializeField] private Image m_background;
        [SerializeField] private Image m_airlineLogo;
        [SerializeField] private ServiceListGrid m_services;
        [SerializeField] private GameObject m_locked;
        [SerializeField] private GameObject m_nextDay;
        [SerializeField] private GameObject m_updated;
        [SerializeField] private GameObject m_extendedDuration;
        [SerializeField] private GameObject m_errorHint;
        [SerializeField] private ToolTipDescription m_hint;
        [SerializeField] private ColorListObject m_classColors;
        [SerializeField] private AirlineVisualSettings m_airlineVisuals;
        /// <summary>
        /// Localization keys by LastDayView.TimeSlotState.
        /// </summary>
        [SerializeField] private string[] m_lockDescriptions = { "Normal", "Cancelled", "Delayed", "InProgress" };

        private Data m_data;

        /// <summary>
        /// The getter hands out the stored record; changing its fields shows nothing until
        /// UpdateData runs.
        /// </summary>
        public Data data
        {
            get { return m_data; }
            set
            {
                m_data = value;
                UpdateData();
            }
        }

        /// <summary>
        /// Reads from data, so data must be set first.
        /// </summary>
        public string flightId => m_data.flightId;

        /// <summary>
        /// The colour is looked up by the class's enum name; the logo sprite becomes null when no
        /// visuals match the airline. The services grid is rebuilt from the visible list on every
        /// call before the flight's services are marked, and attempts text is set even while
        /// hidden.
        /// </summary>
        public void UpdateData()
        {
            m_flightName.text = m_data.flightSettings.flightName;
            m_price.text = m_data.price;
            m_background.color = m_classColors.GetColorForName(m_data.colorType.ToString());
            m_airlineLogo.sprite = AirlineVisualSettings.GetVisualsFor(m_airlineVisuals, m_data.airLineName)?.logoSmall;
            m_services.Setup(ServicesManager.GetVisibleServicesList());
            m_services.ShowSelectedServices(m_data.flightSettings.desiredServices);
            m_attempts.gameObject.SetActive(m_data.showAttempts);
            SetAttempts(m_data.attemptsLeft);
            SetDurationPixels(m_data.duration * ScheduleWindow.PixelsPerMinute, m_data.shouldShowExtendedDuration);
        }

        /// <summary>
        /// Only the width changes; the height stays as laid out.
        /// </summary>
        public void SetDurationPixels(float pixels, bool showExtended)
        {
            var rect = transform as RectTransform;
            rect.sizeDelta = new Vector2(pixels, rect.sizeDelta.y);
            m_extendedDuration.SetActive(showExtended);
        }

        /// <summary>
        /// The logo and the services list are never shown together.
        /// </summary>
        public void ShowAirlineLogo(bool show)
        {
            m_airlineLogo.gameObject.SetActive(show);
            m_services.gameObject.SetActive(!show);
        }

        public void SetAttempts(int attemptsLeft)
        {
            m_attempts.text = attemptsLeft.ToString();
        }

        public void SetIsLocked(bool locked)
        {
            m_locked.SetActive(locked);
        }

        public void SetNextDay(bool nextDay)
        {
            m_nextDay.SetActive(nextDay);
        }

        public void SetIsUpdated(bool updated)
        {
            m_updated.SetActive(updated);
        }

        /// <summary>
        /// The tooltip title is set for every hint type, None included.
        /// </summary>
        public void SetHint(HintType type, string text)
        {
            m_errorHint.SetActive(type == HintType.ErrorMessage);
            m_hint.title = text;
        }

        /// <summary>
        /// state is a LastDayView.TimeSlotState.
        /// </summary>
        public void SetLockDescription(int state)
        {
            m_lockDescription.text = LocalizationManager.GetLocalized(m_lockDescriptions[state]);
        }
    }
}
