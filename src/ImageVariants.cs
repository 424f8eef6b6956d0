/*
 * Replaces an Image's sprite with the one an enum-keyed sprite list returns for a numeric variant,
 * and resizes the Image to that sprite's native size.
 */
using UnityEngine;
using UnityEngine.UI;

public class ImageVariants : MonoBehaviour
{
    [SerializeField] private Image m_image;
    [SerializeField] [ConfirmsInterface(typeof(IEnumSpriteList))] private ScriptableObject m_sprites;
    private IEnumSpriteList m_spriteList;

    private int m_variant;

    public int variant
    {
        get => m_variant;
        set
        {
            var s = m_spriteList.GetSpriteForEnumValue( value );
            // A value with no sprite is ignored, so both the stored variant and the shown image
            // keep their previous state.
            if (s == null) return;

            m_variant = value;
            m_image.overrideSprite = s;
            m_image.SetNativeSize();
        }
    }



    private void Awake()
    {
        m_spriteList = m_sprites as IEnumSpriteList;
    }
}
