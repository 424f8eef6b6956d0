/*
 * Drives a startup loading screen. Start prepares every serialized group, timing each one and
 * summing their item counts, and then the groups run strictly in list order. Each batch preloads
 * up to the group's step items, advances a shared counter and updates the bar, then sets a flag so
 * the next Update runs the next batch. When the last group is done, the bar is set full, the
 * component disables itself and the scene at nextSceneIndex loads.
 */
using System.Collections.Generic;
using System.Diagnostics;
using DrateLix;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

public class LoadingScreen : MonoBehaviour
{
    private LoadingBar m_loadinBar;
    [SerializeField] 
    private Image progress;

	[SerializeField] 
	private List<LoadingScreenGroup> m_groups;
	
	private bool m_needUpdate;

	/// <summary>
	/// Counts items attempted across all groups, failed ones included; the bar divides it by
	/// m_totalIterations.
	/// </summary>
	private int m_currentIteration = 0;
	private int m_totalIterations = 0;
	
	private int m_groupIndex = 0;

	[SerializeField] 
	private int nextSceneIndex;

	private void Start()
	{
		ScreenSettingsData.Setup();
        
		DontDestroyOnLoad(gameObject);
		m_loadinBar = new LoadingBar(progress);
		
		foreach (var group in m_groups)
		{
			Stopwatch stopwatch = Stopwatch.StartNew();
			group.Prepare();
			stopwatch.Stop();
			Debug.Log(group + " prepare time = " + stopwatch.ElapsedMilliseconds);
			m_totalIterations += group.totalCount;
		}

		if (m_groups.Count > 0)
		{
			PreloadResources();
		}
	}

	private void PreloadResources()
	{
		m_loadinBar.progress = 0;
		m_groups[m_groupIndex].Started();
		PreloadNextItem();
	}

	private void Update()
	{
		if (m_needUpdate)
		{
			m_needUpdate = false;
			PreloadNextItem();
		}
	}

	private void PreloadNextItem()
	{
		var group = m_groups[m_groupIndex];

		// Runs at most step times because i is compared before it increments: step 5 with 12 items
		// gives batches of 5, 5 and 2 over three frames.
		for (int i = 0; i++ < group.step && !group.IsDone;)
		{
			try
			{
				group.PreloadNext();
			}
			catch (System.Exception)
			{
				Debug.LogError($"Couldn't preload an asset. GroupIndex:{m_groupIndex}, AssetIndex:{i}");
			}
			finally
			{
				// Counted even when preloading throws, so the bar still reaches the total.
				m_currentIteration++;
			}
		}

		UpdateProgress();

		// An empty group finishes on its first batch, and the next group is started in the same
		// frame.
		if (group.IsDone)
		{
			group.Finished();
			if (TryIncreaseGroupIndex())
			{
				m_groups[m_groupIndex].Started();
			}
			else
			{
				m_loadinBar.progress = 1;
				this.enabled = false;
				SceneManager.LoadScene(nextSceneIndex);
			}
		}
	}

	private bool TryIncreaseGroupIndex()
	{
		return ++m_groupIndex < m_groups.Count;
	}

	private void UpdateProgress()
	{
		// With groups of 12 and 8 items, the first batch of 5 gives 5 / 20 = 0.25.
		m_loadinBar.progress = (float)m_currentIteration / m_totalIterations;
		m_needUpdate = true;
	}
}
