using UnityEngine;

namespace DrateLix.ComponentModel
{
    /// <summary>
    /// Interface of a component of an entity of the model of the game.
    /// </summary>
    /// <remarks>
    /// The component has the same position in the hierarchy of the
    /// Unity scene as a parent gameObject of the entity in the 
    /// model of the game.
    /// </remarks>
    public interface IComponent
    {
        /// <summary>
        /// Settable, unlike MonoBehaviour.gameObject, so implementations get their object assigned
        /// rather than attached by Unity; members that use it need it set first.
        /// </summary>
        GameObject gameObject { get; set; }
        Transform transform { get; }
        bool enabled { get; set; }
        
        // Based on the names and the behaviour of 
        // the Unity's event functions, see 
        // https://docs.unity3d.com/ScriptReference/MonoBehaviour.html
        #region Unity-Mono event functions
        void Awake();

        void OnEnable();

        void Start();

        void Update();

        void LateUpdate();

        void OnDrawGizmos();

        void OnDisable();

        /// <summary>
        /// Custom method complementing the Unity-Mono
        /// functions. It does not have an analog in the 
        /// Unity-Mono functions. 
        /// </summary>
        void PrepareToDestroy();

        void OnDestroy();
        #endregion
    }
}
