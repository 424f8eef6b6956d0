/*
 * Generic slot base that gives each slot a typed back-reference to its container. SlotsData holds
 * the serialized slot list, and its Awake must be called with the owning container before slots
 * use container, since the reference is only assigned there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pathfinding;
using DrateLix;
using DrateLix.Game;
using DrateLix.Game.Actions;
using DrateLix.Game.Staff;
using UnityEngine;
using UnityEngine.AI;

public abstract class BaseSlot<C> : BaseSlot where C : SlotsContainer
{
    [Serializable]
    public class SlotsData<T> : ISlotsContainer<T> where T : BaseSlot<C>
    {
        [SerializeField]
        private List<T> m_slots;

        public void Awake(C container)
        {
            foreach(T slot in m_slots)
            {
                slot.m_container = container;
            }
        }

        public List<T> slots => m_slots;

        /// <summary>
        /// Out-of-range ids return null instead of throwing.
        /// </summary>
        public T GetSlot(int slotId)
        {
            if(slotId < 0 || slotId >= m_slots.Count) {return null;}

            return m_slots[slotId];
        }
    }

    private C m_container;
    protected C container => m_container;
}
