/*
 * Scrolls the main texture offset of configured materials every frame, scaled by the game's time
 * speed. It registers as an ITime observer so TimeSpeedHasBeenChanged updates the cached scale,
 * reads the starting scale from TimeManager in Start, and resets every offset to zero on destroy.
 * Each material has its own per-axis speed and can opt out of the game time scale.
 */
using DrateLix.Time;
using DrateLix.Utilities;
using System;
using System.Collections.Generic;
using UnityEngine;

public class MaterialAnimator : GameComponent, ITime
{
    #region codes

    [Serializable]
    private class AnimatedMaterial
    {
        [SerializeField] private Material material = default;
        /// <summary>
        /// Offset change per second on each axis, in texture units; an axis set to zero is left
        /// unchanged.
        /// </summary>
        [SerializeField] private Vector2 period = default;
        [SerializeField] private bool animateAlways = false;

        private float wrapValue(float v)
        {
            // Wraps by one unit only, which keeps the offset within [0, 1] while one frame's step
            // stays below 1; for example, 0.95 + 0.1 becomes 0.05.
            if (v < 0)
            {
                v += 1.0f;
            }
            else if (v > 1.0f)
            {
                v -= 1.0f;
            }

            return v;
        }


        internal void Update(float timeScale)
        {
            Vector2 v = material.mainTextureOffset;
            // With animateAlways, the frame delta is used without the game time scale, so the
            // texture keeps scrolling while game speed is zero.
            var deltaTime = animateAlways ? UnityEngine.Time.deltaTime : UnityEngine.Time.deltaTime * timeScale;

            if (period.x != 0)
            {
                v.x = wrapValue(v.x + period.x * deltaTime);
            }

            if (period.y != 0)
            {
                v.y = wrapValue(v.y + period.y * deltaTime);
            }

            // Writes to the referenced material, so every renderer using that material scrolls
            // together.
            material.mainTextureOffset = v;
        }

        internal void Reset()
        {
            material.mainTextureOffset = Vector2.zero;
        }
    }
    #endregion

    public void OnPause() { }

    public void OnResume() { }

    public void TimeSpeedHasBeenChanged(SpeedType speedType, float timeSpeed)
    {
        m_timeScale = timeSpeed;
    }

    #region variables

    [SerializeField]
    List<AnimatedMaterial> m_materials = default;
    /// <summary>
    /// Stays at 1 until Start or a speed change sets it.
    /// </summary>
    float m_timeScale = 1;

    #endregion

    #region Monobehaviours

    protected override void Awake()
    {
        base.Awake();
        ObserversManager<ITime>.Add(this);
    }

    protected override void Start()
    {
        base.Start();
        m_timeScale = TimeManager.timeScale;

    }
    protected override void OnDestroy()
    {
        base.OnDestroy();
        // We reset the material when we are done with them
        ResetMaterialOffsets();

        ObserversManager<ITime>.Remove(this);
    }

    protected void Update()
    {
        for (int i = 0; i < m_materials.Count; i++)
        {
            m_materials[i].Update(m_timeScale);
        }
    }

    public void ResetMaterialOffsets()
    {
        for (int i = 0; i < m_materials.Count; i++)
        {
            m_materials[i].Reset();
        }
    }

    #endregion
}
