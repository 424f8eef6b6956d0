/*
 * One supplier entry in a list, holding that supplier's contracts grouped by contract type.
 * UpdateView shows the entry only when at least one of its contracts is unlocked and takes the
 * name and logo from the first contract. Clicks are reported through the selected callback, and
 * SetActive switches between the selected and default colors with a sound. Hover colors apply only
 * while the entry isn't selected.
 */
using DrateLix;
using DrateLix.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SuppliesManagement
{
    public class SupplierItem : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler, IPointerExitHandler, IScrollItem
    {
        [SerializeField] private Color m_pointerEnterColor = Color.cyan;
        [SerializeField] private Color m_pointerClickColor = Color.white;
        [SerializeField] private Color m_pointerExitColor = Color.clear;
        [SerializeField] private Color m_pointerEnterNameColor = Color.black;
        [SerializeField] private Color m_pointerClickNameColor = Color.black;
        [SerializeField] private Color m_pointerExitNameColor = Color.black;

        [SerializeField] private Image m_background;
        [SerializeField] private Image m_logo;
        [SerializeField] private TMP_Text m_name;
        [SerializeField] private SpriteListObject m_supplierIcons;

        /// <summary>
        /// Invoked with this item on every click; the receiver decides whether to call SetActive.
        /// </summary>
        public Action<SupplierItem> selected;

        [HideInInspector] public Dictionary<ContractType, List<ResourceContract>> contracts;

        /// <summary>
        /// True while selected; pointer enter and exit leave the colors alone in that state.
        /// </summary>
        private bool m_active = false;

        private void Awake()
        {
            DefaultColor();
        }

        public void SetActive(bool active)
        {
            m_active = active;
            if (active)
            {
                SoundManager.mainAudio.PlaySound("Play_WindowOpen");
                ActiveColor();
            }
            else
            {
                SoundManager.mainAudio.PlaySound("Play_WindowClose");
                DefaultColor();
            }
            
        }

        private void OnDisable()
        {
            // Deactivates the item itself whenever it is disabled, for example by a parent going
            // inactive, so it stays hidden until UpdateView activates it again.
            gameObject.SetActive(false);
        }

        private void DefaultColor()
        {
            m_background.color = m_pointerExitColor;
            m_name.color = m_pointerExitNameColor;
        }

        private void ActiveColor()
        {
            m_background.color = m_pointerClickColor;
            m_name.color = m_pointerClickNameColor;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!m_active)
            {
                m_background.color = m_pointerEnterColor;
                m_name.color = m_pointerEnterNameColor;
            }
        }

       
        public void OnPointerClick(PointerEventData eventData)
        {
            selected?.Invoke(this);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (!m_active)
            {
                DefaultColor();
            }
        }

        public void UpdateView(Dictionary<ContractType, List<ResourceContract>> contracts)
        {
            this.contracts = contracts;
            LockManager lockManager = DependencyResolver.Get<LockManager>();
            
            bool anyUnlocked = false;
            foreach (var keyValuePair in contracts)
            {
                // The entry counts as unlocked when any contract of any type is available under
                // the SupplyContract key in the lock manager; the search stops at the first match.
                if (keyValuePair.Value.Any(contract => lockManager.IsItemAvailable("SupplyContract", contract.settingsId)))
                {
                    anyUnlocked = true;
                    break;
                }
            }
            gameObject.SetActive(anyUnlocked);

            if (!anyUnlocked) return;

            // Name and logo come from the first contract of the first list in the dictionary's
            // enumeration order.
            ResourceContract contract = contracts.Values.ToList()[0][0];
            m_name.text = contract.settings.supplierName;
            m_logo.sprite = m_supplierIcons.GetSpriteForName(contract.settings.supplierName);
        }

        public void WillBeHidden()
        {
        }
    }
}
