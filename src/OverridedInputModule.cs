/*
 * Standalone input module that, when m_overrideInput is set, reads input through a BaseInput
 * component on its own GameObject.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class OverridedInputModule : StandaloneInputModule
{
    [SerializeField] bool m_overrideInput;

    protected override void Awake()
    {
        if (m_overrideInput)
        {
            m_InputOverride = GetComponent<BaseInput>();
        }
    }
}
