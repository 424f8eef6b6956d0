/*
 * Parses game configuration files one per step. Prepare fetches the config name list from
 * SettingsProvider, and each PreloadNext parses the next name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using DrateLix;
using DrateLix.Game;
using Settings;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class LoadingScreenGroupSettingsLoader : LoadingScreenGroup
{
    List<string> m_configs;

    public override int totalCount => m_configs.Count;

    /// <summary>
    /// Done once every name has been parsed; an empty config list is done at once.
    /// </summary>
    public override bool IsDone => currentIndex >= totalCount;

    public int currentIndex { get; protected set; }

    public override void Prepare()
    {
        base.Prepare();
        m_configs = SettingsProvider.GetConfigs();
        Debug.Log(string.Format("configs count: {0}", m_configs.Count));
    }

    public override void PreloadNext()
    {
        // Post-increment advances the cursor before parsing, so a parse that throws is not
        // retried.
        var currentConfig = m_configs[currentIndex++];
        Debug.Log("configs name: " + currentConfig);
        SettingsProvider.Parse(currentConfig);
    }
}
