/*
 * Binds a serializable entity record to a Unity game object and drives its lifecycle. Init
 * registers the actor with ActorsManager and the time observers, then either loads or creates
 * state for the ISavable components on it, depending on entity.isNew. Start handles the new-actor
 * path and InitAfterLoading handles the from-save path, each through MetaSetup. PrepareToSave
 * writes the transform, animator layers, animator parameters and savables into the entity.
 * Animation-complete events arrive directly or through an AnimatorProxy and go out to
 * AnimationCompleteEvent and to registered callbacks. They are muted while saved animator state is
 * being replayed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DrateLix;
using DrateLix.Time;
using DrateLix.Utilities;

public abstract class Actor : GameComponent, IActor, ITime, IAnimation, IEntityProvider
{
    [Serializable]
    public class ActorEntity: TransformEntity
    {
        /// <summary>
        /// Separate from stateString, which is what the activity property reads and writes.
        /// </summary>
        public string activity;
        public string targetString;
        public string stateString;
        public string name;
        /// <summary>
        /// True until SetupAsNew runs. LoadFromSave treats false as "restore from saved data".
        /// </summary>
        public bool isNew = true;
        /// <summary>
        /// Saved state of each ISavable, keyed by its savableName.
        /// </summary>
        public Dictionary<string, GlobalEntity> savables = new Dictionary<string, GlobalEntity>();
    }

    public delegate void ActivityHasBeenChanged(Actor actor, string previousActivity, string newActivity);

    public ActivityHasBeenChanged activityHasBeenChanged;

    protected bool m_isPreparedForDestroy = false;
    [SerializeField]
    protected Animator m_animator;

    protected ActorEntity m_entity;
    public virtual ActorEntity entity
    {
        get => m_entity;
        set => m_entity = value;
    }

    /// <summary>
    /// Callbacks per animation name, run by AnimationComplete in the order they were added.
    /// </summary>
    private Dictionary<string, List<Action>> m_callbacks = new Dictionary<string, List<Action>>();

    public Animator animator { get => m_animator; }

    public string stateString
    {
        // Holds a localization key. A null or empty key gives string.Empty instead of a lookup.
        get => string.IsNullOrEmpty(entity.stateString) ? string.Empty : LocalizationManager.GetLocalized(entity.stateString);
    }
    public string currentTarget
    {
        get => string.IsNullOrEmpty(entity.targetString) ? string.Empty : LocalizationManager.GetLocalized(entity.targetString);
    }
    public string activity
    {
        get => stateString;
        // Stores the raw key, but the event receives the localized previous and new strings, read
        // through stateString.
        set
        {
            var previousActivity = stateString;
            entity.stateString = value;
            activityHasBeenChanged?.Invoke(this, previousActivity, stateString);
        }
    }

    public static Type GetEntityType(Actor actor)
    {
        var type = actor.GetType();
        // Builds the nested type name "Outer+OuterEntity" from the runtime type. For a
        // MovableActor this is "MovableActor+MovableActorEntity". Type.GetType returns null when
        // no such nested type is found.
        return Type.GetType(type.FullName + "+" + type.Name + "Entity");
    }

    /// <summary>
    /// Gives 0 when no entity is assigned.
    /// </summary>
    public ulong id => m_entity?.id ?? 0;

    protected override void Awake()
    {
        base.Awake();
        if (m_animator == null)
            m_animator = GetComponent<Animator>();
        // Unity sends animation events to components on the Animator's own object. When the
        // Animator is on another object, a proxy is placed there to forward AnimationComplete back
        // to this actor.
        if (m_animator != null && m_animator.gameObject != gameObject)
        {
            var animatorProxy = m_animator.gameObject.GetComponent<AnimatorProxy>();
            if (animatorProxy == null)
                animatorProxy = m_animator.gameObject.AddComponent<AnimatorProxy>();
            animatorProxy.SetTarget(this);
        }
    }

    protected override void Init()
    {
        base.Init();
        // Reads m_entity directly, so the entity must be assigned before Init runs.
        m_entityIdDebug = m_entity.id;
        ActorsManager.Add(this);
        ObserversManager<ITime>.Add(this);
        // A saved actor restores its savables, falling back to Create for any without saved data.
        // A new actor creates all of them.
        if (LoadFromSave())
        {
            LoadSavables();
        }
        else
        {
            CreateSavables();
        }
    }

    protected override void Start()
    {
        // For a new actor this runs EarlyInit, base.Start, SetupAsNew and then LateInit. For a
        // saved actor only base.Start runs.
        MetaSetup(!LoadFromSave(), base.Start, SetupAsNew);
    }

    protected override void InitAfterLoading()
    {
        // The mirror of Start: a saved actor gets EarlyInit, the base call, SetupFromSave and
        // LateInit, while a new actor gets only the base call.
        MetaSetup(LoadFromSave(), base.InitAfterLoading, SetupFromSave);
    }

    private void MetaSetup(bool shouldCallInit, Action preSetup, Action setup)
    {
        // The base-class step runs on both paths. EarlyInit comes before it and setup plus
        // LateInit come after it, only when shouldCallInit is true.
        if (shouldCallInit)
            EarlyInit();
        preSetup();
        if (shouldCallInit)
        {
            setup();
            LateInit();
        }
    }

    protected virtual void LateInit()
    {
        if (m_animator != null)
        {
            // Starts the animator at the current global time scale. Later changes arrive through
            // TimeSpeedHasBeenChanged.
            m_animator.speed = DrateLix.Time.TimeManager.timeScale;
        }
    }

    protected virtual void SetupAsNew()
    {
        // Once this is cleared, LoadFromSave reports true, so the next save and load of this
        // entity goes down the restore path.
        entity.isNew = false;
    }

    protected virtual void SetupFromSave()
    {
        // Savables get their Loaded pass before the animator state is replayed.
        LoadedSavables();
        TryLoadAnimator();
    }

    public virtual void WillBeRemoved()
    {
    }

    protected override void PrepareToDestroy()
    {
        base.PrepareToDestroy();
        // OnDestroy checks this flag to detect destruction that bypassed PrepareToDestroy.
        m_isPreparedForDestroy = true;
        ActorsManager.Remove(this);
        ObserversManager<ITime>.Remove(this);
    }

    protected override void OnDestroy()
    {
        if (!m_isPreparedForDestroy && m_entity != null)
        {
            Debug.LogWarning("Actor has been destroyed incorrectly not by its manager");
        }
        base.OnDestroy();
    }

    protected virtual bool includeSavableChildren { get; } = false;

    protected virtual ISavable[] GetSavables()
    {
        // GetComponentsInChildren also returns components on this object itself, so enabling
        // children only widens the set.
        return includeSavableChildren ? gameObject.GetComponentsInChildren<ISavable>() : gameObject.GetComponents<ISavable>();
    }

    protected virtual void CreateSavables()
    {
        foreach (ISavable savable in GetSavables())
        {
            savable.Create();
        }
    }

    protected virtual void SaveSavables()
    {
        foreach (ISavable savable in GetSavables())
        {
            SaveSavable(savable);
        }
    }

    protected void SaveSavable(ISavable savable)
    {
        string savableName = savable.savableName;
        // Entries are keyed by name. If two savables share a name, the one later in GetSavables
        // order overwrites the other.
        entity.savables[savableName] = savable.Save();
    }

    public virtual void PrepareToSave()
    {
        // The order is transform, then animator (only if one exists), then savables.
        m_entity.PrepareToSave(gameObject.transform);
        if (m_animator != null)
        {
            PrepareToSaveAnimator();
        }
        SaveSavables();
    }

    protected virtual void LoadSavables()
    {
        foreach (ISavable savable in GetSavables())
        {
            LoadSavable(savable);
        }
    }

    protected virtual void LoadedSavables()
    {
        foreach (ISavable savable in GetSavables())
        {
            LoadedSavable(savable);
        }
    }

    protected void LoadSavable(ISavable savable)
    {
        string savableName = savable.savableName;
        // A savable with no saved entry, for example one added after the save was made, is created
        // fresh instead of loaded.
        if (entity.savables.ContainsKey(savableName))
        {
            savable.Load(entity.savables[savableName]);
        }
        else
        {
            savable.Create();
        }
    }

    protected void LoadedSavable(ISavable savable)
    {
        string savableName = savable.savableName;
        // Unlike LoadSavable, a missing entry here means nothing is called.
        if (entity.savables.ContainsKey(savableName))
        {
            savable.Loaded(entity.savables[savableName]);
        }
    }

    public void ClearSavables()
    {
        foreach (ISavable savable in GetSavables())
        {
            // Default-policy savables keep their data. Savables whose policy includes the
            // Recreatable flag lose their entry, so the next LoadSavable calls Create on them.
            if (savable.behaviorPolicy != ISavableBehaviorPolicy.Default)
            {
                if ((savable.behaviorPolicy & ISavableBehaviorPolicy.Recreatable) == ISavableBehaviorPolicy.Recreatable)
                {
                    entity.savables.Remove(savable.savableName);
                }
            }
        }
    }

    private bool LoadFromSave()
    {
        return !entity.isNew;
    }

    private bool TryLoadAnimator()
    {
        // Needs both an animator and saved animationInfo. A save taken without an animator leaves
        // animationInfo unset, so nothing is replayed.
        if (m_animator != null && entity.animationInfo != null)
        {
            LoadAnimator();
            return true;
        }

        return false;
    }

    private bool m_loadingAnimator = false;
    protected void LoadAnimator()
    {
        // While this is set, AnimationComplete ignores events fired by the replayed states. A
        // zero-delay TimeManager event clears it afterwards.
        m_loadingAnimator = true;
        foreach (var layer in entity.animationInfo.layers)
        {
            // Each layer resumes its saved state hash at its saved normalized time.
            m_animator.Play(layer.animatorState.nameHash, layer.index, layer.animatorState.normalizedTime);
        }
        foreach (var parametr in entity.animationInfo.parametrs)
        {
            parametr.ApplyValueToAnimator(m_animator);
        }
        // A zero-length update applies the Play calls and parameter values at once instead of on
        // the next frame.
        m_animator.Update(0f);
        DrateLix.Time.TimeManager.AddTimeEvent(0f, _ => m_loadingAnimator = false);
    }

    protected virtual void PrepareToSaveAnimator()
    {
        AnimationInfo animationInfo = new AnimationInfo();
        // Records each layer's current state together with its name and index, which LoadAnimator
        // later replays through Play.
        animationInfo.layers = new List<AnimationLayerInfo>(m_animator.layerCount);
        for (int i = 0; i < m_animator.layerCount; i++)
        {
            string name = m_animator.GetLayerName(i);
            CurrentAnimatorState animationState = new CurrentAnimatorState(m_animator.GetCurrentAnimatorStateInfo(i));
            AnimationLayerInfo layerInfo = new AnimationLayerInfo(name, i, animationState);
            animationInfo.layers.Add(layerInfo);
        }
        var parametrs = m_animator.parameters;
        // Each parameter is captured together with its current value on this animator.
        animationInfo.parametrs = new List<AnimationParametr>(parametrs.Length);
        foreach (var animatorControllerParameter in parametrs)
        {
            AnimationParametr animationParametr = new AnimationParametr(animatorControllerParameter, m_animator);
            animationInfo.parametrs.Add(animationParametr);
        }

        entity.animationInfo = animationInfo;
    }

    public T GetEntity<T>() where T : ActorEntity
    {
        // A direct cast, so asking for an entity type the stored entity is not throws
        // InvalidCastException.
        return (T)m_entity;
    }

    protected virtual void SetAnimationSpeed(float speed)
    {
        if (m_animator != null)
        {
            m_animator.speed = speed;
        }
    }

    public virtual void OnPause()
    {
    }

    public virtual void OnResume()
    {
    }

    public virtual void TimeSpeedHasBeenChanged(SpeedType speedType, float timeSpeed)
    {
        // Keeps the animation speed matched to the game time speed.
        SetAnimationSpeed(timeSpeed);
    }

    public void AnimationComplete(string animationName)
    {
        Debug.Log("Animation complete " + animationName);
        // Events during animator restore neither reach AnimationCompleteEvent nor run callbacks.
        if (!m_loadingAnimator)
        {
            AnimationCompleteEvent(animationName);
            if (m_callbacks.TryGetValue(animationName, out var callbacks))
            {
                // Iterates over a copy, so a callback can add or remove callbacks for this name
                // while the loop runs.
                foreach (var action in new List<Action>(callbacks))
                {
                    action();
                }
            }
        }
    }

    public void AddAnimatorCallback(string animationName, Action a)
    {
        if (!m_callbacks.TryGetValue(animationName, out var callbacks))
        {
            callbacks = new List<Action>();
            m_callbacks.Add(animationName, callbacks);
        }
        // Duplicates are allowed: the same action added twice runs twice per event.
        callbacks.Add(a);
    }

    public void RemoveAnimatorCallback(string animationName, Action a)
    {
        if (m_callbacks.TryGetValue(animationName, out var callbacks))
        {
            // List.Remove drops only the first matching occurrence. An unknown name is ignored.
            callbacks.Remove(a);
        }
    }

    public virtual void AnimationCompleteEvent(string animationName)
    {
    }

    public ulong GetEntityId()
    {
        // Same as id, but read through the virtual entity property, so a subclass override of
        // entity is respected.
        return entity?.id ?? 0;
    }

    public override string ToString()
    {
        return $"{GetEntityId()} {m_entity.name}";
    }

    [DrateLix.Attributes.ShowOnly]
    public ulong m_entityIdDebug; // only for debug
}
