/*
 * On Start, renames its GameObject after the assigned Content, when one is set.
 */
using UnityEngine;
using DrateLix.Roads;

namespace DrateLix.Builders
{
    public class ContentLink : MonoBehaviour
    {
        public Content content;

        private void Start()
        {
            if (content != null)
                name = content.name;
        }
    }
}
