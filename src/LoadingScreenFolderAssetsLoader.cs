/*
 * Loads one resource path from preloadList per step, with totalCount equal to the list length;
 * null results are skipped.
 */
using DrateLix;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class LoadingScreenFolderAssetsLoader : LoadingScreenGroup<string>
{
	[SerializeField]
	private string m_folderPath;
	[SerializeField] 
	private string m_searchPattern;
	
	public override int totalCount => preloadList.Count;

	public override void PreloadNext()
	{
		var asset = ResourceLoader.Load(preloadList[currentIndex++]);
		if (asset != null)
		{
			m_loadedObjects.Add(asset);
		}
	}
	
	
}
