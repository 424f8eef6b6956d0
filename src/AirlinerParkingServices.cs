/*
 * Keeps a screen-space panel of service items for one airliner. Each frame the panel follows its
 * parent transform on screen and scales with camera distance. Setup detaches from the previous
 * airliner's dispatcher event. It then builds items for the new airliner's visible services, or
 * destroys every item when given null. The dispatcher event can deliver the services later.
 */
using System.Collections.Generic;
using DrateLix.Airliners;
using UnityEngine;
using UnityEngine.UI;

public class AirlinerParkingServices : MonoBehaviour
{
    [SerializeField]
    private AirlinerParkingServiceItem m_serviceItem;
    [SerializeField]
    private Vector3 m_scale = Vector3.one;
    [SerializeField]
    private Vector3 m_offset;

    [SerializeField] private AnimationCurve scaleCurve;
    
    private Dictionary<IAirlinerService, AirlinerParkingServiceItem> m_services = new Dictionary<IAirlinerService, AirlinerParkingServiceItem>();

    private Airliner m_airliner;
    private SHCamera m_camera;
    private Transform m_parent;

    private void Awake()
    {
        // The template item stays inactive and serves only as the source for copies.
        m_serviceItem.gameObject.SetActive(false);
        m_camera = SHCamera.instance;
    }

    public void Setup(Transform parent, Airliner airliner)
    {
        m_parent = parent;
        if (m_airliner != null && m_airliner.flightDispatcher != null)
            m_airliner.flightDispatcher.servicesHaveBeenInitialized -= SetupInitializedServices;
        m_airliner = airliner;
        if (m_airliner != null)
        {
            SetupServices(airliner);
        }
        else
        {
            RemoveAllServices();
        }
    }

    private void OnDestroy()
    {
        if (m_airliner != null && m_airliner.flightDispatcher != null)
            m_airliner.flightDispatcher.servicesHaveBeenInitialized -= SetupInitializedServices;
        RemoveAllServices();
    }

    private void SetupServices(Airliner airliner)
    {
        // With no visible services yet, waits for servicesHaveBeenInitialized. Only the services
        // present then are added. An airliner spawned with no flight has none until one is
        // assigned, which sets it on its ramp again.
        if (airliner.flightDispatcher == null)
            return;
        if (airliner.flightDispatcher.visibleServices.Count == 0)
            airliner.flightDispatcher.servicesHaveBeenInitialized += SetupInitializedServices;
        else
            SetupInitializedServices();
    }

    private void SetupInitializedServices()
    {
        foreach (var service in m_airliner.flightDispatcher.visibleServices)
        {
            AddService(service);
        }
    }

    private void RemoveAllServices()
    {
        foreach (var pair in m_services)
        {
            Destroy(m_services[pair.Key].gameObject);
        }
        m_services.Clear();
    }

    private void AddService(IAirlinerService service)
    {
        // The template is switched on just for Instantiate, so the copy is created active, and is
        // switched off again right after. The copy's own Setup then hides the copy until its
        // service is in progress.
        m_serviceItem.gameObject.SetActive(true);
        var serviceItem = Instantiate(m_serviceItem, transform);
        m_serviceItem.gameObject.SetActive(false);
        // Dictionary.Add throws if the same service is added twice.
        m_services.Add(service, serviceItem);
        serviceItem.Setup(service);
    }

    private void Update()
    {
        // Update does nothing until Setup has set an airliner. With an airliner set, m_parent
        // comes from the same Setup call.
        if (m_airliner == null)
            return;
        Vector3 positionWithOffset = m_parent.transform.position + m_offset;
        var distance = Vector3.Distance(positionWithOffset, m_camera.activeCamera.transform.position);
        // Maps distance to 0..1 between the camera's min and max zoom distances, clamped. For
        // example, min 10, max 50 and distance 30 give 0.5.
        var distNormalized = Mathf.InverseLerp(m_camera.minZoomDistance, m_camera.maxZoomDistance, distance);

        var scaleFactor = scaleCurve.Evaluate(distNormalized);
        // The panel shrinks as the curve value rises: a curve value of 0.25 gives m_scale * 0.75.
        var scaleSignificance = 1 - scaleFactor;
        

        transform.localScale = m_scale * scaleSignificance;
        
        // Storing the screen point as a Vector2 drops its depth, so the panel's z position becomes
        // 0.
        Vector2 worldToScreenPoint = m_camera.activeCamera.WorldToScreenPoint(positionWithOffset);
        Vector3 iconPosition = worldToScreenPoint;
        transform.position = iconPosition;
    }
}
