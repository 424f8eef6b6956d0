/*
 * Unity component base: Create builds a component-model GameObject from a name, parent and
 * components; Refresh is an empty hook.
 */
using UnityEngine;

namespace DrateLix.ComponentModel
{
    public abstract class Content : MonoBehaviour
    {
        public virtual void Refresh()
        {
        }
        
        
        public virtual GameObject Create(string name, DrateLix.ComponentModel.Transform parent, params IComponent[] component)
        {
            return new GameObject(name, parent, component);
        }
    }
}
