/*
 * Maps an enum value, passed as an int, to a Sprite.
 */
using UnityEngine;

public interface IEnumSpriteList
{
    Sprite GetSpriteForEnumValue(int enumValue);
}
