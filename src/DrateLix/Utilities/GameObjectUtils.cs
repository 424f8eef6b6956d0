/*
 * Builds a delimiter-joined hierarchy path for a GameObject. It walks up from the object and
 * prepends each ancestor's name until the next parent is toGameObject or the root is reached.
 */
using UnityEngine;

namespace DrateLix.Utilities
{
    public static class GameObjectUtils
    {
        public static string GetFullPath(this GameObject gameObject, GameObject toGameObject, string pathDelimiter = "/")
        {
            Transform t = gameObject.transform;
            string path = t.name;

            // toGameObject itself is left out. With hierarchy Root/A/B, B.GetFullPath(Root) gives
            // A/B, while a null or non-ancestor toGameObject gives Root/A/B.
            while (t.parent != null && t.parent?.gameObject != toGameObject)
            {
                t = t.parent;

                if (t == null)
                {
                    break;
                }
                
                path = t.name + pathDelimiter + path;
            }

            return path;
        }
    }
}
