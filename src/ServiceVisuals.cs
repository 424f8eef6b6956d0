/*
 * Asset listing per-service sprites, an icon index and a description, looked up by service name.
 */
using System;
using UnityEngine;

[CreateAssetMenu(menuName = "Resources/Service Visuals List")]
public class ServiceVisuals : ScriptableObject
{
    [SerializeField]
    public Item[] m_items;

    [Serializable]
    public struct Item
    {
        public string name;

        public Sprite logo1;
        public Sprite arrow;
        public Sprite logo2;
        public Sprite atlas;
        public int iconIndex;

        public bool hideProgress;
        public string description;
    }
    public static Item? GetVisualsFor(ServiceVisuals visuals, string serviceName)
    {
        // Returns the first item whose name matches exactly, or null when no item matches.
        int index = Array.FindIndex(visuals.m_items, x => x.name == serviceName);
        return index >= 0 ? visuals.m_items[index] : (Item?)null;
    }
}
