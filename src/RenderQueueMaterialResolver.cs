/*
 * Hands out copies of a material set to a requested render queue. Each copy is created once and
 * reused on later calls until Clear empties the cache.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

	/// <summary>
	/// Both overloads share one cache. The key is the source material paired with the resulting
	/// render queue.
	/// </summary>
	public static class RenderQueueMaterialResolver
	{
		static Dictionary<(Material, int), Material> m_materials = new Dictionary<(Material, int), Material>();

		private static (Material, int) GetHash(Material material, int renderQueue)
		{
			return (material, renderQueue);
		}

		public static Material Get(Material material, int renderQueue)
		{
			// A null material is returned as-is and never cached.
			if (material == null)
				return material;

			if (!m_materials.TryGetValue(GetHash(material, renderQueue), out var newMaterial))
			{
				newMaterial = new Material(material);
				newMaterial.renderQueue = renderQueue;
				newMaterial.name = String.Format("{0}_{1}", newMaterial.name, renderQueue);
				m_materials.Add(GetHash(material, renderQueue), newMaterial);
			}

			// This warns on every call, cache hits included, for queues from 2500 up to but not
			// including 3000.
			if (newMaterial.renderQueue >= 2500 && newMaterial.renderQueue < 3000)
			{
				Debug.LogWarning("Wrong render queue, will be flickering");
			}

			return newMaterial;
		}

		public static Material Get(Material material, int initialRenderQueue, int renderQueueOffset)
		{
			// A zero offset returns the source material unchanged, with no copy and no null check.
			if (renderQueueOffset == 0)
				return material;

			// The key uses the summed queue, so Get(m, 2000, 10) and Get(m, 2010) share one entry.
			// Whichever call runs first decides the copy's name suffix.
			if (!m_materials.TryGetValue(GetHash(material, initialRenderQueue + renderQueueOffset), out var newMaterial))
			{
				newMaterial = new Material(material);
				newMaterial.renderQueue = initialRenderQueue + renderQueueOffset;
				newMaterial.name = newMaterial.name + "_Copied";
				m_materials.Add(GetHash(material, initialRenderQueue + renderQueueOffset), newMaterial);

				if (newMaterial.renderQueue >= 2500 && newMaterial.renderQueue < 3000)
				{
					Debug.LogWarning("Wrong render queue, will be flickering");
				}
			}

			return newMaterial;
		}

		public static void Clear()
		{
			// Only the dictionary entries are removed. Copies already handed out stay with whoever
			// holds them.
			m_materials.Clear();
		}
	}
