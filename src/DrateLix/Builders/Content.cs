/*
 * Base component for content settings; relatedType holds the TransformObject subtype built from
 * them, and Refresh is an empty hook that subclasses extend.
 */
using TypeReferences;
using UnityEngine;

namespace DrateLix.Builders
{
    public abstract class Content : MonoBehaviour
    {
        [SerializeField, ClassExtends(typeof(TransformObject))]
        public ClassTypeReference relatedType;
        public virtual void Refresh() { }
    }
}
