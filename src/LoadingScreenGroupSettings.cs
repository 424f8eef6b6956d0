/*
 * Base for groups whose items come from a settings dictionary named by settingsAsset. Prepare
 * replaces preloadList with that dictionary's values, and the group is done once currentIndex
 * reaches their count.
 */
using System.Collections.Generic;
using System.Linq;
using DrateLix;
using Settings;
using UnityEngine;

public abstract class LoadingScreenGroupSettings<T> : LoadingScreenGroup where T : ISettings, new()
{
    public string settingsAsset;
    public List<T> preloadList;


    public override int totalCount => preloadList.Count;

    public override bool IsDone => currentIndex >= totalCount;

    /// <summary>
    /// Subclasses advance this cursor in PreloadNext.
    /// </summary>
    public int currentIndex { get; protected set; }

    public override void Prepare()
    {
        base.Prepare();
        preloadList = SettingsProvider.Get<Dictionary<string, T>>(settingsAsset).Values.ToList();
    }
}
