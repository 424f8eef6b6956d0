/*
 * Gives serializable objects one dispose path: Destroy and Dispose both run OnDestroy a single
 * time, guarded by a flag that is left out of serialization.
 */
using UnityEngine;

namespace DrateLix
{
	[System.Serializable]
	public class Object : System.IDisposable
	{
		[System.NonSerialized]
		protected bool m_disposed = false;

		protected virtual void OnDestroy()
		{

		}

		public bool isDestroyed
		{
			get
			{
				return m_disposed;
			}
		}

		public void Destroy()
		{
			Dispose();
		}

		public void Dispose()
		{
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// Repeated calls skip OnDestroy.
			if (!m_disposed)
			{
				m_disposed = true;
				OnDestroy();
			}
		}

		public bool IsDestroyed()
		{
			return m_disposed;
		}
	}
}
