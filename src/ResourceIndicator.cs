/*
 * HUD indicator for one job type's stored resource. It shows shared amount against shared capacity
 * on a progress button, and widens itself to show a countdown to the nearest active delivery.
 * Storage updates arrive through the listener interface and are buffered in ValueChange holders,
 * then applied once per frame in Update. Setup must be called to hook delivery events, and
 * GameUpdate refreshes the countdown every tick.
 */
using System.Text;
using DrateLix.Game.Buildings;
using DrateLix.Time;
using DrateLix.Utilities;
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.UI;

public class ResourceIndicator : MonoBehaviour, IGameUpdate, ResourceStorageManager.IListener
{
	[SerializeField] private ProgressButton            m_progressButton;
	[SerializeField] private JobTypeProperty           m_jobType;
	/// <summary>
	/// shared receives the shared amount and total receives the shared capacity, as the progress
	/// button's value and maximum.
	/// </summary>
	private readonly ValueChange<int> shared = new ValueChange<int>();
	private readonly ValueChange<int> total  = new ValueChange<int>();
	[SerializeField] private GameObject                m_nextDeliveryInfo;
	[SerializeField] private Button                    m_showNextDeliveryButton;
	private ResourceStorageManager.DeliveryPart activeDelivery;
	[SerializeField] private GameObject                m_warningIcon;
	[SerializeField] private TextMeshProUGUI           m_timeToNextDeliveryArrival;
	private StringBuilder m_stringBuilder = new StringBuilder(255);
	/// <summary>
	/// Stays -1 until Awake measures the delivery info panel.
	/// </summary>
	private float         m_nextDeliveryInfoWidth = -1;
	private float m_initialWidth;

	private void Awake()
	{
		// Width without the delivery panel; the panel's width is added while a delivery is
		// tracked.
		m_initialWidth = (transform as RectTransform).sizeDelta.x;
		if (m_nextDeliveryInfo != null)
		{
			m_nextDeliveryInfoWidth = (m_nextDeliveryInfo.transform as RectTransform).sizeDelta.x;
		}
		
		m_progressButton.AddListener(OnPressed);
		m_showNextDeliveryButton.onClick.AddListener(ShowNextDeliveryVehicle);
	}

	private void OnEnable()
	{
		ObserversManager<IGameUpdate>.Add(this);
		// Shows the last committed values at once; newer buffered values are applied by Update.
		m_progressButton.SetupState(shared.oldValue, total.oldValue);
		
		ObserversManager<ResourceStorageManager.IListener>.Add(this);
	}

	/// <summary>
	/// Subscribes to the contract data's delivery events for this job type and picks the nearest
	/// active delivery.
	/// </summary>
	public void Setup()
	{
		var data = DependencyResolver.Get<SuppliesManagement.ResourceContractManager>().GetData(m_jobType.jobType);
		data.newDeliveryStarted   += NewDeliveryStarted;
		data.deliveryHasBeenDone  += DeliveryHasBeenDone;
		
		activeDelivery = data.GetNearestActiveDelivery();
		
		UpdateNextDeliveryButton();
	}

	/// <summary>
	/// Any finished delivery triggers a fresh query for the nearest active one, so the tracked
	/// delivery may change even when it was not the one finished.
	/// </summary>
	private void DeliveryHasBeenDone(ResourceStorageManager.DeliveryPart finishedDelivery)
	{
		if (activeDelivery == finishedDelivery)
		{
			activeDelivery = null;
		}

		var data = DependencyResolver.Get<SuppliesManagement.ResourceContractManager>().GetData(m_jobType.jobType);
		activeDelivery = data.GetNearestActiveDelivery();
		
		UpdateNextDeliveryButton();
	}

	private void NewDeliveryStarted(ResourceStorageManager.DeliveryPart newDelivery)
	{
		// An already tracked delivery is kept; only an empty slot takes the new one.
		if (activeDelivery != null) return;

		activeDelivery = newDelivery;
		UpdateNextDeliveryButton();
	}

	private void OnDisable()
	{
		ObserversManager<IGameUpdate>.Remove(this);
		ObserversManager<ResourceStorageManager.IListener>.Remove(this);
	}

	/// <summary>
	/// Only this job type's values are kept. Visual changes are left to Update, so several
	/// notifications in a frame give a single redraw.
	/// </summary>
	public void ResourceAmountUpdated(JobType jobType, int sharedAmount, int sharedCapacity)
	{
		if (jobType == m_jobType.jobType)
		{
			shared.UpdateWith(sharedAmount);
			total.UpdateWith(sharedCapacity);
		}
	}

	private void Update()
	{
		// Redraws when either value changed, then commits both so the next frame compares against
		// them.
		if (shared.NeedUpdate() || total.NeedUpdate())
		{
			m_progressButton.SetupState(shared.newValue, total.newValue);
			shared.Commit();
			total.Commit();
		}
	}

	public void GameUpdate()
	{
		UpdateNextDeliveryButton();
	}

	private void OnPressed()
	{
		DependencyResolver.Get<UIController>().OpenResourceManagement(m_jobType.jobType);
	}

	private void UpdateNextDeliveryButton()
	{
		// The panel toggles and the width changes only when visibility must flip. For example, an
		// initial width of 200 and a panel width of 120 give 320 while a delivery is tracked.
		if ((activeDelivery == null) != (!m_nextDeliveryInfo.gameObject.activeSelf))
		{
			m_nextDeliveryInfo.gameObject.SetActive(activeDelivery != null);
			var target = (transform as RectTransform);
			target.sizeDelta = new Vector2(m_initialWidth + (activeDelivery != null ? m_nextDeliveryInfoWidth : 0), target.sizeDelta.y);
		}
		
		if (activeDelivery == null) return;

		var time = activeDelivery.deliveryBaseTime - TimeManager.Now;

		// A negative remaining time means the delivery is overdue. It is shown as a positive
		// duration with a leading minus in red, with the warning icon on; 1h05m late shows
		// "-1:05".
		var hasProblem = time.Ticks < 0;
		if (hasProblem)
		{
			time = time.Negate();
		}
		
		m_stringBuilder.Clear();
		if (hasProblem)
		{
			m_stringBuilder.Append("-");
		}
		// TotalHours includes whole days, so 25h05m displays as "25:05".
		m_stringBuilder.Append((int)time.TotalHours);
		// Pads minutes to two digits, so 7 minutes shows as ":07".
		m_stringBuilder.Append(time.Minutes < 10 ? ":0" : ":");
		m_stringBuilder.Append(time.Minutes);
		
		m_timeToNextDeliveryArrival.color = hasProblem ? Color.red : Color.white;
		m_timeToNextDeliveryArrival.text = m_stringBuilder.ToString();
		m_warningIcon.SetActive(hasProblem);
	}

	private void ShowNextDeliveryVehicle()
	{
		if (activeDelivery == null) return;
		// The camera jumps to the vehicle the supply staff manager assigns to the tracked delivery
		// part.
		var vehicle = DependencyResolver.Get<SuppliesManagement.ResourceContractManager>().supplyStaffManager
			.GetVehicleForDeliveryPart(activeDelivery);
		DependencyResolver.Get<SHCamera>().GoTo(vehicle.transform.position);
	}
}
