/*
 * Holds the scene Transforms that group passengers, airliners, staff, luggage, airfield buildings
 * and baggage dollies, along with marker points, a panels cache and configs for routes and lenses,
 * all set in the Inspector. The component registers itself with DependencyResolver in Awake and
 * removes itself in OnDestroy. Each static getter looks up the registered instance again on every
 * call instead of keeping a reference. Callers should therefore use the getters only while the
 * component is alive.
 */
using Pathfinding;
using DrateLix.Utilities;
using System.Collections.Generic;
using UI;
using UnityEngine;

public class ObjectsContainer : MonoBehaviour
{
    #region Containers
    //SITUATIONS SCENE CONTAINERS
    [SerializeField] Transform m_checkPointsContainer;
    [SerializeField] Transform m_passengersContainer;
    [SerializeField] Transform m_airlinersContainer;
    [SerializeField] Transform m_staffContainer;
    /// <summary>
    /// For the emitter, destructor and arrival markers, only the marker's local position is read,
    /// so these Transforms act as points rather than parents.
    /// </summary>
    [SerializeField] Transform m_passengersEmmiterContainer;
    [SerializeField] Transform m_passengersDestructorContainer;
    [SerializeField] Transform m_arrivalPassengerContainer;
    [SerializeField] Transform m_airfieldStaffContainer;
    [SerializeField] Transform m_externalSupplyStaffContainer;
    [SerializeField] Transform m_airfieldBuildingsContainer;
    [SerializeField] Transform m_airfieldBaggageDolliesContainer;

    /// <summary>
    /// Reached through GetObjectWindowPanelsCache, the only way code outside this class gets this
    /// private cache.
    /// </summary>
    [SerializeField] private NamedGameObjectsCache m_objectWindowPanelsCache;

    [SerializeField] public CustomCanvasScaler canvasScaler;
    [SerializeField] public RouteHumans routeHumans;
    [SerializeField] public RouteRoads routeRoads;
    [SerializeField] protected Transform m_luggageContainer;

    [SerializeField] public SpacingAreaConfig landPiecesConfigObject;

    [Header("Lenses")]
    [SerializeField] public SpacingAreaConfig spacingAreaConfigObject;
    [SerializeField] public Transform spacingAreaContainer;
    [SerializeField] public CheckPointPathLensesConfig checkPointLensesConfigObject;
    public GameObject connectionPointsLenseContainer;
    public GameObject connectionPointsLenseJoint;


    #endregion Containers

    /// <summary>
    /// Registering in Awake puts the instance in the resolver before the Start methods of objects
    /// loaded with the same scene, so static getters called there can find it.
    /// </summary>
    void Awake()
    {
        //Set dependency to DependencyResolver
        DependencyResolver.Add(this);
    }

    /// <summary>
    /// Pairs with Awake, so the resolver stops holding this component once it is destroyed.
    /// </summary>
    void OnDestroy()
    {
        //Remove dependency from DependencyResolver
        DependencyResolver.Remove(this);
    }

    /// <summary>
    /// Returns object window panels container
    /// </summary>
    public static NamedGameObjectsCache GetObjectWindowPanelsCache()
    {
        // Each getter resolves the container on every call rather than caching it, so if the
        // component is replaced, the newly registered one is used.
        return DependencyResolver.Get<ObjectsContainer>().m_objectWindowPanelsCache;
    }

    public static Transform GetCheckPointsContainer()
    {
        return DependencyResolver.Get<ObjectsContainer>().m_checkPointsContainer;
    }
    public static Transform GetPassengersContainer()
    {
        return DependencyResolver.Get<ObjectsContainer>().m_passengersContainer;
    }

    public static Transform GetLuggageContainer()
    {
        return DependencyResolver.Get<ObjectsContainer>().m_luggageContainer;
    }

    public static Transform GetAirlinersContainer()
    {
        return DependencyResolver.Get<ObjectsContainer>().m_airlinersContainer;
    }
    public static Transform GetTerminalStaffContainer()
    {
        return DependencyResolver.Get<ObjectsContainer>().m_staffContainer;
    }

    public static Transform GetAirfieldStaffContainer()
    {
        return DependencyResolver.Get<ObjectsContainer>().m_airfieldStaffContainer;
    }

    public static Transform GetExternalSupplyStaffContainer()
    {
        return DependencyResolver.Get<ObjectsContainer>().m_externalSupplyStaffContainer;
    }
    public static Transform GetAirfieldBuildingsContainer()
    {
        return DependencyResolver.Get<ObjectsContainer>().m_airfieldBuildingsContainer;
    }

    public static Vector3 GetPassengersEmmiterPoint()
    {
        // The value is in the parent's local space, not world space. For example, a marker at
        // local (2,0,0) under a parent at world (10,0,0) still returns (2,0,0).
        return DependencyResolver.Get<ObjectsContainer>().m_passengersEmmiterContainer.transform.localPosition;
    }
    public static Vector3 GetPassengersDestructorPoint()
    {
        return DependencyResolver.Get<ObjectsContainer>().m_passengersDestructorContainer.transform.localPosition;
    }
    public static Vector3 GetArrivalPassengerPoint()
    {
        return DependencyResolver.Get<ObjectsContainer>().m_arrivalPassengerContainer.transform.localPosition;
    }
    public static Transform GetAirfieldBaggageDolliesContainer()
    {
        // Reading transform on a Transform yields that same Transform, so this returns the
        // serialized reference itself.
        return DependencyResolver.Get<ObjectsContainer>().m_airfieldBaggageDolliesContainer.transform;
    }

}
