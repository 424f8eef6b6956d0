/*
 * Persistent loading overlay kept across scene loads. Show turns it on, waits one frame so it is
 * drawn, runs the callback, waits one more frame for the work the callback started, then hides it.
 */
using System;
using System.Collections;
using Classes.Core.Utilities;
using UnityEngine;

namespace Classes.Core.LoadingScreen
{
    public class GameLoadingScreen : MonoBehaviour
    {
        [SerializeField] private GameObject m_loadingScreen;
        public static GameLoadingScreen instance;

        private void Awake()
        {
            // Each Awake overwrites the static reference; GameLoadingScreenCreator checks it to
            // avoid spawning a second copy.
            instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void Start()
        {
            Hide();
        }

        public void Show(Action callback)
        {
            m_loadingScreen.SetActive(true);
            // Runs on this component, so deactivating this GameObject stops the coroutine before
            // Hide runs.
            StartCoroutine(Wait(callback));
        }

        private void Hide()
        {
            m_loadingScreen.SetActive(false);
        }

        private IEnumerator Wait(Action callback)
        {
            //Wait for loading screen to render.
            yield return StartCoroutine(WaitFor.Frames(1));
            callback?.Invoke();
            //Wait for the code started by the callback to execute.
            yield return StartCoroutine(WaitFor.Frames(1));
            Hide();
        }
    }

}
