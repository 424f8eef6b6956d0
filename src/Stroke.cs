/*
 * Holds empty Start and Update methods, so adding it to an object has no effect.
 */
using DrateLix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Stroke : MonoBehaviour
{
    void Start()
    {
    }


    void Update()
    {
    }
}
