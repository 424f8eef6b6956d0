/*
 * Caches sprites loaded through ResourceLoader by path, so each path is loaded only once, and a
 * failed load is cached as null as well.
 */
using System.Collections.Generic;
using UnityEngine;

public class SpriteCache
{
    private static Dictionary<string, Sprite> m_spitesCache = new Dictionary<string, Sprite>();

    public static Sprite GetSprite(string path)
    {
        Sprite sprite;
        if (!m_spitesCache.TryGetValue(path, out sprite))
        {
            sprite = ResourceLoader.Load<Sprite>(path);
            m_spitesCache.Add(path, sprite);
        }

        return sprite;
    }
}
