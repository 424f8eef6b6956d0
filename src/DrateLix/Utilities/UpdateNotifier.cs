/*
 * Unity MonoBehaviour that forwards its frame callbacks to the objects registered in
 * ObserversManager. Update calls game updates unless paused, then Unity updates, then the static
 * Updated event with the frame's delta time. LateUpdate and OnDrawGizmos forward in the same way.
 * Each active instance forwards once per frame, so two instances notify twice.
 */
using System;
using UnityEngine;

namespace DrateLix.Utilities
{
  

    public class UpdateNotifier : MonoBehaviour
    {
        public static Action<float> Updated;

        private void Update()
        {
            // Pausing stops only the IGameUpdate calls; IUnityUpdate and Updated still run every
            // frame.
            if (!Time.TimeManager.isPaused)
            {
                ObserversManager<IGameUpdate>.ForEach(updateObject => updateObject.GameUpdate());
            }

            ObserversManager<IUnityUpdate>.ForEach(updateObject => updateObject.UnityUpdate());
            Updated?.Invoke(UnityEngine.Time.deltaTime);
        }

        private void LateUpdate()
        {
            ObserversManager<IUnityLateUpdate>.ForEach(updateObject => updateObject.UnityLateUpdate());
        }

        private void OnDrawGizmos()
        {
            ObserversManager<IDrawGizmos>.ForEach(updateObject => updateObject.OnDrawGizmos());
        }
    }
    }
