/*
 * Holds release and demo object references; its Awake method does nothing.
 */
using UnityEngine;

namespace DrateLix.Steamworks
{
    public class SteamInitializer : MonoBehaviour
    {
        public GameObject release;
        public GameObject demo;
        
        private void Awake()
        {
        }
    }
}
