/*
 * Base for loading-screen steps. Subclasses report a total and completion and load items through
 * PreloadNext. Started and Finished time the group and log the milliseconds.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

public abstract class LoadingScreenGroup : MonoBehaviour {
	[Range(1, 1000)]
	public int step = 1;
	protected List<object> m_loadedObjects = new List<object>();

	public abstract int totalCount { get; }

	public virtual void Prepare() {
		
	}

	public abstract bool IsDone { get; }

	public abstract void PreloadNext();

	private Stopwatch m_stopwatch;

	public void Started() {
		m_stopwatch = Stopwatch.StartNew();
	}

	/// <summary>
	/// Call only after Started; otherwise m_stopwatch is null.
	/// </summary>
	public void Finished() {
		m_stopwatch.Stop();
		Debug.Log( this.GetType() + " " + m_stopwatch.ElapsedMilliseconds + " ms" );
	}
}

public abstract class LoadingScreenGroup<T> : LoadingScreenGroup {
	public List<T> preloadList;

	public override int totalCount => preloadList.Count;

	public int currentIndex { get; protected set; }

	/// <summary>
	/// An empty preloadList counts as done at once.
	/// </summary>
	public override bool IsDone => currentIndex >= totalCount;
}
