/*
 * A tab strip: each TabGroup pairs a button with its content, OpenTab(i) pushes only button i and
 * shows only content i, and Start opens the first tab.
 */
using System;
using System.Collections.Generic;
using DrateLix.Utilities;
using UnityEngine;

namespace SuppliesManagement.Tabs
{
    [Serializable]
    public class TabGroup
    {
        public PushButton tabButton;
        public GameObject tabContent;
    }

    public class TabsView : MonoBehaviour
    {
        [SerializeField]
        private List<TabGroup> m_tabs;

        private JobType m_jobType;

        protected void Start()
        {
            OpenTab(0);
        }

        /// <summary>
        /// An index outside the list leaves every tab unpushed and hidden.
        /// </summary>
        public void OpenTab(int i)
        {
            for (int j = 0; j < m_tabs.Count; j++)
            {
                m_tabs[j].tabButton.pushed       = (i == j);
                m_tabs[j].tabContent.SetActive(i == j);
            }
        }
    }
}
