/*
 * Feeds queued luggage onto a circular belt and tracks each item until it is picked up. AddLuggage
 * hides an item and queues it. A looping DOTween sequence fires one callback per belt slot, and an
 * empty slot takes the next queued id and starts a LuggageAnimation for it. Once
 * AssignSlotForLuggage gives that animation a pickup fraction, PercentageAlmostReached and
 * PercentageReached hand the item to the delegate and remove it. The queue, slot list, luggage map
 * and animation map are shared by all these paths and saved together; Load clears state and stores
 * the entity, and LateLoad rebuilds from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;
using Random = UnityEngine.Random;

public class BaggageClaimAnimator : MonoBehaviour, LuggageAnimation.IListener, ISavable, ITime
{
    /// <summary>
    /// Serialized snapshot written by Save and read back by LateLoad; beltSlots keeps EmptyBeltSlot
    /// markers in their positions.
    /// </summary>
    [Serializable]
    public class BaggageClaimAnimatorEntity : DrateLix.SavableObject.SavableObjectEntity
    {
        /// <summary>
        /// Elapsed time inside the current loop of the slot-timer sequence, restored with Goto.
        /// </summary>
        public float CallbacksElapsed;
        public List<ulong> baggageQueue = new();
        public Dictionary<ulong, LuggageAnimation.SavedState> animations = new();
        public List<ulong> beltSlots = new();
    }

    /// <summary>
    /// Receives belt events and supplies luggage objects by id when loading.
    /// </summary>
    public interface IDelegate
    {
        void LuggageHasReachedTheBelt(ulong luggageId);
        void LuggageIsAboutToBeRemoved(ulong luggageId, GameObject luggage);
        void LuggageWillBeRemoved(ulong luggageId, GameObject luggage);
        GameObject GetLuggage(ulong luggageId);
    }
    /// <summary>
    /// Marks a free entry in m_beltSlots, so no luggage can use this id.
    /// </summary>
    const ulong EmptyBeltSlot = UInt64.MaxValue;

    [SerializeField] private BeltMover m_beltMover;
    [SerializeField] private int m_maxBaggageCount;
    [SerializeField] private float m_maxDelayDelta;
    [SerializeField] private float m_beltUpdatePeriod;
    [SerializeField] private float m_beltTextureLength;
    [SerializeField] private LuggageAnimation.Settings m_luggageAnimationInfo;

    Dictionary<ulong, GameObject> m_luggageByNumber = new();
    IDelegate m_delegate;
    Queue<ulong> m_baggageQueue = new();
    Dictionary<ulong, LuggageAnimation> m_luggageAnimations = new();
    /// <summary>
    /// One entry per slot-timer callback, filled in CreateSlotsTimers; each holds a luggage id or
    /// EmptyBeltSlot.
    /// </summary>
    List<ulong> m_beltSlots = new();
    /// <summary>
    /// Maps a pickup point id to a fraction of the belt circle.
    /// </summary>
    Dictionary<int, float> m_pickupPoints = new();

    Tween m_baggageSlotTimers;
    bool m_destroying;

    /// <summary>
    /// Distance per second; for example, a 2-unit texture shifted every 0.5 s gives 4.
    /// </summary>
    float BeltSpeed => m_beltTextureLength / m_beltUpdatePeriod;

    private void Awake()
    {
        // Time for one trip round the circle, for example 60 / 4 = 15 s; the slot callbacks are
        // spread over this span.
        float callDuration = (m_luggageAnimationInfo.CircleDistance / BeltSpeed);
        m_baggageSlotTimers = CreateSlotsTimers(callDuration, m_maxBaggageCount, m_maxDelayDelta);
        // Stays paused until StartBelt. timeScale is seeded here and then kept current by
        // TimeSpeedHasBeenChanged.
        m_baggageSlotTimers.Pause();
        m_baggageSlotTimers.timeScale = TimeManager.timeScale;
        ObserversManager<ITime>.Add(this);
    }

    void OnDestroy()
    {
        ObserversManager<ITime>.Remove(this);
        // Set before the tweens are killed, so any later RemoveLuggage call returns null and
        // leaves the maps untouched.
        m_destroying = true;
        m_baggageSlotTimers?.Kill();
        foreach (var animation in m_luggageAnimations.Values)
        {
            animation.Kill();
        }
    }

    /// <summary>
    /// Builds one callback per slot, each followed by an interval jittered around duration / count.
    /// With duration 15, count 5 and maxRandomOffset 0.2, each interval falls between 2.7 and 3.3
    /// s.
    /// </summary>
    Tween CreateSlotsTimers(float duration, int count, float maxRandomOffset)
    {
        var sequence = DOTween.Sequence();
        var commonPieceDuration = duration / count;
        var elapsed = 0f;

        for (var i = 0; i < count; i++)
        {
            // Copied so each closure captures its own slot index rather than the loop variable.
            var baggageSlot = i;
            var interval = commonPieceDuration * (1 + (Random.value - 0.5f) * maxRandomOffset);
            sequence.
                AppendCallback(() => CheckBaggageSlot(baggageSlot)).
                AppendInterval(interval);    
            
            elapsed += interval;
            m_beltSlots.Add(EmptyBeltSlot);
        }

        // The trailing interval brings the cycle back up to duration, and SetLoops(-1) repeats it
        // endlessly.
        sequence.AppendInterval(duration - elapsed).SetLoops(-1);
        return sequence;
    }

    public void SetDelegate(IDelegate dlg)
    {
        m_delegate = dlg;
    }

    public void AddPickupPoint(int pickupPointId, Vector3 pickupPointPosition)
    {
        //calculate the percent on the circle belt closest to the pickup point
        m_luggageAnimationInfo.circleBeltPath.CalcPositionByClosestPoint(pickupPointPosition, out var closestDelta, false, false);
        // Turns the distance into a fraction of the circle; for example, 15 along a 60 circle
        // gives 0.25.
        m_pickupPoints[pickupPointId] = closestDelta / m_luggageAnimationInfo.CircleDistance;
    }

    //Doesn't add back to queue
    public List<GameObject> RemoveLuggages(List<ulong> luggageList)
    {
        // Clears matching belt slots and queue entries first, so each item is then removed with
        // checkBelt false. Ids that were never added make RemoveLuggage warn and return null, so
        // they are left out of the result.
        var result = new List<GameObject>();
        //remove from belt
        for (int beltIndex = 0; beltIndex < m_beltSlots.Count; beltIndex++)
        {
            var slotValue = m_beltSlots[beltIndex];
            if (luggageList.Any(x => x == slotValue))
            {
                m_beltSlots[beltIndex] = EmptyBeltSlot;
            }
        }
        //remove from queue
        {
            // Queue has no removal by value, so it is rebuilt without the listed ids while keeping
            // their order.
            var remainingQueue = m_baggageQueue.ToList();
            remainingQueue.RemoveAll(x => luggageList.Contains(x));
            m_baggageQueue = new Queue<ulong>(remainingQueue);
        }

        foreach (var luggageId in luggageList)
        {
            var go = RemoveLuggage(luggageId, false);
            if (go != null)
            {
                result.Add(go);
            }
        }
        return result;
    }

    public void AddLuggage(GameObject luggageObject, ulong luggageId)
    {
        // The item stays inactive under this transform until a slot callback dequeues it.
        luggageObject.transform.SetParent(transform);
        ObjectLayersManager.SetLayerRecursively(luggageObject, ObjectLayersManager.TerminalInternalsLayer);

        m_luggageByNumber[luggageId] = luggageObject;
        luggageObject.SetActive(false);
        m_baggageQueue.Enqueue(luggageId);
    }

    public GameObject RemoveLuggage(ulong luggageId, bool checkBelt = true)
    {
        // Returns the detached, deactivated object. It returns null while destroying or when the
        // id is unknown. It also kills the item's animation and, with checkBelt, frees the item's
        // slot so the slot callback can fill it again.
        if (m_destroying)
        {
            return null;
        }

        if (!m_luggageByNumber.ContainsKey(luggageId))
        {
            Debug.LogWarning("Attempt to remove luggage that was not added");
            return null;
        }

        if (m_luggageByNumber.TryGetValue(luggageId, out var luggage))
        {
            luggage.transform.SetParent(null);
            luggage.gameObject.SetActive(false);
            m_luggageByNumber.Remove(luggageId);
        }

        if (m_luggageAnimations.ContainsKey(luggageId))
        {
            m_luggageAnimations[luggageId].Kill();
            m_luggageAnimations.Remove(luggageId);
        }

        if (checkBelt)
        {
            for (int beltIndex = 0; beltIndex < m_beltSlots.Count; beltIndex++)
            {
                if (m_beltSlots[beltIndex] == luggageId)
                {
                    m_beltSlots[beltIndex] = EmptyBeltSlot;
                }
            }
        }

        return luggage;
    }

    public bool HasLuggage()
    {
        return m_luggageByNumber.Count > 0;
    }

    public void StartBelt()
    {
        m_beltMover.StartBelt();
        SetAnimationState(true);
        m_baggageSlotTimers.Play();
    }

    public void StopBelt()
    {
        m_beltMover.StopBelt();
        SetAnimationState();
        m_baggageSlotTimers.Pause();
    }

    public void AssignSlotForLuggage(int pickupPointId, ulong luggageId, float pickupDuration)
    {
        // Throws if the luggage has no animation yet or the pickup point was never added.
        m_luggageAnimations[luggageId].SetPercentageForCallback(m_pickupPoints[pickupPointId], luggageId, pickupDuration);
    }

    void SetAnimationState(bool running = false)
    {
        foreach (var animation in m_luggageAnimations.Values)
        {
            if (running)
            {
                animation.Play();
            }
            else
            {
                animation.Pause();
            }
        }
    }

    void StartLuggageAnimation(ulong luggageId)
    {
        var luggage = m_luggageByNumber[luggageId];
        luggage.transform.SetParent(transform);
        var luggageAnimation = new LuggageAnimation(luggage, m_luggageAnimationInfo, BeltSpeed, this);
        m_luggageAnimations[luggageId] = luggageAnimation;
        // The delegate is told before the animation starts playing.
        m_delegate.LuggageHasReachedTheBelt(luggageId);
        luggageAnimation.Play();
    }

    public void PercentageAlmostReached(ulong luggageId)
    {
        if (m_luggageByNumber.ContainsKey(luggageId))
        {
            var luggage = m_luggageByNumber[luggageId];
            m_delegate.LuggageIsAboutToBeRemoved(luggageId, luggage);
        }
        else
        {
            Debug.LogError("luggage was missed:" + luggageId);
        }
    }

    public void PercentageReached(ulong luggageId)
    {
        if (m_luggageByNumber.ContainsKey(luggageId))
        {
            // Removed first, so the slot is already free and the delegate gets a detached,
            // inactive object.
            var luggage = RemoveLuggage(luggageId);
            m_delegate.LuggageWillBeRemoved(luggageId, luggage);
        }
        else
        {
            Debug.LogError("luggage was missed:" + luggageId);
        }
    }

    public string savableName
    {
        get { return "BaggageClaimAnimator"; }
    }

    public void Create()
    {
    }

    public GlobalEntity Save()
    {
        // Luggage on the belt is saved with its animation state, while queued luggage is saved
        // only by id.
        var result = new BaggageClaimAnimatorEntity();

        result.baggageQueue.AddRange(m_baggageQueue);
        foreach (var pair in m_luggageAnimations)
        {
            var animation = pair.Value;
            var saveState = animation.Save();
            result.animations.Add(pair.Key, saveState);
        }
        result.beltSlots.AddRange(m_beltSlots);
        result.CallbacksElapsed = m_baggageSlotTimers.Elapsed(false);
        return result;
    }

    public void Loaded(GlobalEntity savedEntity)
    {
    }

    BaggageClaimAnimatorEntity m_loadEntity;

    public void Load(GlobalEntity newStateCommon)
    {
        // Only clears state, pauses the belt and stores the entity; rebuilding waits for LateLoad,
        // which relies on the delegate to return luggage objects.
        Clear();
        StopBelt();

        m_loadEntity = newStateCommon as BaggageClaimAnimatorEntity;
        if (m_loadEntity == null)
        {
            Debug.LogError("Could not load entity type mismatch");
            return;
        }
    }

    public void LateLoad()
    {
        var entity = m_loadEntity;
        // Queued items are registered again where the delegate left them. Ids the delegate cannot
        // resolve stay queued with no object.
        foreach (var luggageId in entity.baggageQueue)
        {
            m_baggageQueue.Enqueue(luggageId);
            var luggageObject = m_delegate.GetLuggage(luggageId);
            if(luggageObject != null)
            {
                ObjectLayersManager.SetLayerRecursively(luggageObject, ObjectLayersManager.TerminalInternalsLayer);
                m_luggageByNumber[luggageId] = luggageObject;
            }
        }
        foreach (var pair in entity.animations)
        {
            var luggageId = pair.Key;
            var luggage = m_delegate.GetLuggage(luggageId);
            // Animated luggage the delegate cannot supply is dropped, but its saved slot entry is
            // still restored below.
            if (luggage == null)
            {
                continue;
            }
            luggage.transform.SetParent(transform);
            luggage.transform.position = Vector3.zero;
            luggage.SetActive(true);
            m_luggageByNumber[luggageId] = luggage;
            var luggageAnimation = new LuggageAnimation(luggage, m_luggageAnimationInfo, BeltSpeed, this);
            luggageAnimation.Load(pair.Value);
            m_luggageAnimations[luggageId] = luggageAnimation;
            m_delegate.LuggageHasReachedTheBelt(luggageId);
        }
        // Copies by index, so the saved list must be no longer than the slot list built in Awake.
        for(int i = 0; i < entity.beltSlots.Count; i++)
        {
            m_beltSlots[i] = entity.beltSlots[i];
        }
        // Resumes the slot callbacks at the saved point in the loop; the sequence stays paused
        // from Load until StartBelt.
        m_baggageSlotTimers.Goto(entity.CallbacksElapsed);
    }

    public ISavableBehaviorPolicy behaviorPolicy
    {
        get { return ISavableBehaviorPolicy.Default; }
    }

    void Clear()
    {
        // Keys are copied because RemoveLuggages changes m_luggageByNumber while it works.
        List<ulong> luggageIds = m_luggageByNumber.Keys.ToList();

        var removedLuggages = RemoveLuggages(luggageIds);

        foreach (var luggage in removedLuggages)
        {
            luggage.SetActive(false);
        }

        m_luggageByNumber.Clear();
        m_baggageQueue.Clear();

        for (int i = 0; i < m_beltSlots.Count; i++)
        {
            m_beltSlots[i] = EmptyBeltSlot;
        }
    }

    void CheckBaggageSlot(int index)
    {
        // Runs from the slot timer. An occupied slot or an empty queue leaves everything as it is,
        // so each slot holds at most one item.
        if (m_beltSlots[index] == EmptyBeltSlot && m_baggageQueue.Count > 0)
        {
            var luggageId = m_baggageQueue.Dequeue();
            m_beltSlots[index] = luggageId;
            StartLuggageAnimation(luggageId);
        }
    }

    public void OnPause()
    {
    }

    public void OnResume()
    {
    }

    public void TimeSpeedHasBeenChanged(SpeedType speedType, float timeSpeed)
    {
        // The null check covers calls made before Awake has built the sequence.
        if (m_baggageSlotTimers != null)
        {
            m_baggageSlotTimers.timeScale = timeSpeed;
        }
    }
}
