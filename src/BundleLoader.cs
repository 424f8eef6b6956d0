/*
 * On Awake, loads an AssetBundle file from a Bundles folder under Application.dataPath and
 * instantiates the GameObject asset named m_assetName from it. Both GetAsset overloads read from
 * that loaded bundle.
 */
using UnityEngine;

public class BundleLoader : MonoBehaviour
{
    private AssetBundle m_assetBundle;

    public static string BandlePath = "/Bundles/";

    [SerializeField] private string m_bundleName;
    [SerializeField] private string m_assetName;

    private void Awake()
    {
        LoadAssetBundle(m_bundleName);

        m_assetBundle.GetAllAssetNames();
        m_assetBundle.GetAllScenePaths();
        
        Object.Instantiate(GetAsset<GameObject>(m_assetName));
    }

    private void LoadAssetBundle(string bundleName)
    {
        // Example: a bundle name of "roads" resolves to dataPath followed by "/Bundles/roads".
        string path = Application.dataPath + BandlePath + bundleName;
        m_assetBundle = AssetBundle.LoadFromFile(path);
        // LoadFromFile returns null on failure, and the log reports which outcome occurred.
        Debug.Log(m_assetBundle == null ? "Failed  to load AssetBundle" : "AssetBundle successfully loaded " + bundleName);
    }

    public Object GetAsset(string assetPath)
    {
        return m_assetBundle.LoadAsset(assetPath);
    }
    
    public T GetAsset<T>(string assetPath) where T : Object
    {
        return m_assetBundle.LoadAsset<T>(assetPath);
    }
}
