/*
 * Picks character skins. Creator indexes skins by a key taken from each skin and holds property
 * records that each name a skin id. GenerateSkin draws a random record from those that pass an
 * optional filter and returns the matching skin. When no record passes, it falls back to the skin
 * named default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Human
{
    public interface ISkinProperties<K>
    {
        K skinId { get; }
    }

    public enum Gender
    {
        male,
        female,
        neutral
    }

    [Serializable]
    public class Skin
    {
        public static long InvalidId = -1;
        public string name;
        public GameObject prefab;
        public uint headIndex;
        public uint bodyIndex;
        public uint torsoIndex;
    }

    [Serializable]
    public class PassengerProperties: ISkinProperties<string>
    {
        public Gender gender;
        public int yearMin;
        public int yearMax;
        public int ageMin;
        public int ageMax;
        public int wealthMin;
        public int wealthMax;
        [ValueReferenceAttribute("Prefabs/Humans/PaxSkins")]
        public string m_skinId;
        /// <summary>
        /// Exposes the serialized m_skinId as the skinId that ISkinProperties&lt;string&gt;
        /// requires.
        /// </summary>
        public string skinId { get => m_skinId; } 
    }

    public class Creator<T, K>
        where T : class, ISkinProperties<K>
    { 
        private List<T> m_skinProperties = new List<T>();
        private DrateLix.Core.Random m_random;

        public Dictionary<K, Skin> skinsById = new Dictionary<K, Skin>();
        private Skin m_default;

        public Creator(List<Skin> skins, List<T> skinProperties, Func<Skin, K> getKey)
        {
            m_random = DrateLix.Utilities.DependencyResolver.Get<DrateLix.Core.Random>(true);

            m_skinProperties = skinProperties;

            foreach (var s in skins)
            {
                // A repeated key makes Dictionary.Add throw.
                skinsById.Add(getKey(s), s);
            }

            // The first skin named exactly "default" is the fallback; if there is none, m_default
            // stays null after the error is logged.
            m_default = skins.Where(s => s.name == "default").FirstOrDefault();
            if (m_default == null)
            {
                Debug.LogError("no default element in skins has been found");
            }
        }

        public delegate bool Filter(T settings);
        public Skin GenerateSkin(Filter filter = null)
        {
            // A null filter keeps every record.
            var filteredSkinProps = m_skinProperties.Where(s => filter == null || filter(s)).ToList();
            if (filteredSkinProps.Count == 0)
            {
                Debug.LogWarning("there is no suitable skin");
                return m_default;
            }
            var skinProps = m_random.ObjectFromList(filteredSkinProps);
            K id = skinProps.skinId;

            // An id with no skin logs an error and returns null, since TryGetValue leaves a
            // class-typed out value at null; GetSkin below behaves the same.
            if (!skinsById.TryGetValue(id, out Skin skin))
            {
                Debug.LogError($"no skin for id {id}");
            }

            return skin;
        }

        public Skin GetSkin(K id)
        {
            if (! skinsById.TryGetValue(id, out Skin skin) )
            {
                Debug.LogError($"no skin for id");
            }

            return skin;
        }
    }
}
