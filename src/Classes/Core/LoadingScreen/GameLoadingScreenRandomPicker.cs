/*
 * Picks a random sprite each time the object is enabled; the integer Random.Range excludes its
 * upper bound, giving an index from 0 to Count-1, and an empty list throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Classes.Core.LoadingScreen
{
    public class GameLoadingScreenRandomPicker : MonoBehaviour
    {
        [SerializeField] private List<Sprite> m_sprites;
        [SerializeField] private Image m_image;

        private void OnEnable()
        {
            m_image.sprite = m_sprites[UnityEngine.Random.Range(0, m_sprites.Count)];
        }
    }
}
