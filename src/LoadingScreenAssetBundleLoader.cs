/*
 * Preloads every asset inside a list of asset bundles. Prepare opens each bundle named in
 * preloadList from the streaming assets folder and indexes all its asset names under consecutive
 * integer keys. Each PreloadNext loads the asset at currentIndex and keeps it in m_loadedObjects.
 */
using System.Collections.Generic;
using System.Diagnostics;
using DrateLix;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

public class LoadingScreenAssetBundleLoader : LoadingScreenGroup<string>
{
    /// <summary>
    /// Keys run from 0 in bundle order: bundles holding 3 and 2 assets give keys 0–2 and 3–4, so
    /// totalCount is the number of assets, not the number of bundles.
    /// </summary>
    private Dictionary<int, (AssetBundle, string)> m_assets;

    public override int totalCount => m_assets.Count;

    public override void Prepare()
    {
	    base.Prepare();
	    Stopwatch stopwatch = Stopwatch.StartNew();
	    m_assets = new Dictionary<int, (AssetBundle, string)>();
	    int index = 0;
	    foreach(var value in preloadList)
	    {
		    var assetBundle = AssetBundle.LoadFromFile(Application.streamingAssetsPath + "/" + value);
		    var names = assetBundle.GetAllAssetNames();
		    foreach (var name in names)
		    {
			    m_assets.Add(index, (assetBundle, name));
			    index++;
		    }
	    }
	    stopwatch.Stop();
	    Debug.Log("prepare time = " + stopwatch.ElapsedMilliseconds);
	}

    public override void PreloadNext()
	{
		(AssetBundle bundle, string name) tuple = m_assets[currentIndex++];
		var asset = tuple.bundle.LoadAsset(tuple.name);
		if (asset != null)
		{
			m_loadedObjects.Add(asset);
		}
		else
		{
			Debug.LogWarning("Cannot load asset " + tuple.name + " asset bundle " + tuple.bundle);
		}

	}
}
