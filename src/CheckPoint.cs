/*
 * Base for every placed checkpoint actor. Subclasses set its kind as a Type value, and its
 * serializable entity carries a settings id. It also builds the default serve action that movers
 * use. Init looks up the bounds shape and registers a tracking icon group with the shared
 * TrackingIconManager, adding a group to the object when none is assigned; PrepareToDestroy
 * removes that same group. Subclasses may override the serve action, the content layout prefab
 * name and the Loaded hook.
 */
using DrateLix.Game.Actions;
using DrateLix.Utilities;
using System;
using UnityEngine;
using static DrateLix.Game.Actions.ActionCheckPoint;

public abstract class CheckPoint : Actor, ObjectWindow.IContentLayoutProvider
{
    [Serializable]
    public class CheckPointEntity : ActorEntity, ISettingsIdProvider
    {
        public string settingsId;

        public string GetSettingsId()
        {
            return settingsId;
        }

        protected CheckPointEntity(string settingsId)
        {
            this.settingsId = settingsId;
        }
    }

    protected ObjectBoundsShape m_objectBoundShape;

    [SerializeField]
    TrackingIconGroup m_trackingIconGroup = null;

    protected CheckPoint.Type m_type = CheckPoint.Type.Unknown;

    public virtual string contentLayoutPrefab { get { return "NoContentLayout"; } }
    /// <summary>
    /// True only for baggage claims and entrances; every other type, Unknown included, gives false.
    /// </summary>
    public bool allowsMultipleWork { get { return m_type == Type.BaggageClaim || m_type == Type.Entrance; } }

    public TrackingIconGroup trackingIconGroup { get { return m_trackingIconGroup; } }

    public virtual DrateLix.Game.Actions.Action CreateServeAction(IMover mover, GlobalEntity actionEntity, BestOptionFinder bestOptionFinder)
    {
        // With no saved action entity, a fresh one is built from this checkpoint's entity so the
        // action starts from scratch.
        if (actionEntity == null)
        {
            actionEntity = new ActionCheckPointEntity(entity);
        }

        return new ActionCheckPoint(mover, actionEntity as ActionCheckPointEntity, bestOptionFinder);
    }


    protected override void Init()
    {
        base.Init();
        m_objectBoundShape = GetComponent<ObjectBoundsShape>();

        // Default group used when none is wired in the inspector: one-unit interval, placed five
        // units above the object.
        if (m_trackingIconGroup == null)
        {
            m_trackingIconGroup = gameObject.AddComponent<TrackingIconGroup>();
            m_trackingIconGroup.interval = 1;
            m_trackingIconGroup.offset = new Vector3(0, 5, 0);
        }

        // Set for both default and assigned groups so the icons follow this checkpoint's
        // transform.
        m_trackingIconGroup.trackingObject = transform;
        DependencyResolver.Get<TrackingIconManager>().Add(m_trackingIconGroup);
    }

    protected override void PrepareToDestroy()
    {
        base.PrepareToDestroy();
        DependencyResolver.Get<TrackingIconManager>().Remove(m_trackingIconGroup);
    }

    public Type type { get { return m_type; } set { m_type = value; } }
    public CheckPointEntity entity { get { return GetEntity<CheckPointEntity>(); } set { m_entity = value; } }

    public enum Type
    {
        Unknown,
        CheckIn,
        BorderControl,
        Gate,
        SimpleShop,
        AirlinerParking,
        SecurityCheck,
        BaggageClaim,
        Booth,
        StaffRoom,
        OneWayCorridor,
        BaggageRamp,
        Entrance,
        Runway,
        Rest,
        Emitter
    }

    public virtual void Loaded() { }
}
