/*
 * Spawns the loading screen prefab only when no GameLoadingScreen instance exists yet, so scenes
 * carrying this component share one persistent screen.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Classes.Core.LoadingScreen
{
    public class GameLoadingScreenCreator : MonoBehaviour
    {
        [SerializeField] private GameLoadingScreen m_gameLoadingScreenPrefab;

        private void Awake()
        {
            if (GameLoadingScreen.instance == null)
            {
                Instantiate(m_gameLoadingScreenPrefab);
            }
        }
    }
}
