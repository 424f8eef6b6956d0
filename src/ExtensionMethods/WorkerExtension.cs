using UnityEngine;

namespace ExtensionMethods
{
    public static class WorkerExtension
    {
        /// <summary>
        ///Indique que l'Idol est occupée à faire quelque chose
        /// </summary>
        public static void Capture(this IWorker worker, string info, bool force = false)
        {
            // Calling this on a worker that is already occupied replaces its info.
            worker.occupied = true;
            worker.occupationInfo = info;
        }

        /// <summary>
        /// Laisse l'Idol libre
        /// </summary>	
        public static void Free(this IWorker worker)
        {
            // State is cleared before Freed runs, so listeners see a free worker and can capture
            // it again.
            worker.occupied = false;
            worker.occupationInfo = string.Empty;
            
            if ( object.ReferenceEquals(worker.Freed, null) == false )
                worker.Freed(worker);
            else
                Debug.Log("no free listener");
        }

        ///<summary>
        /// Teste si l'Idol est libre
        /// </summary>
        public static bool isFree(this IWorker worker)
        {
            return worker.occupied == false;
        }
    }
}
