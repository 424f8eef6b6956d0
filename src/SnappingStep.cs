/*
 * Pairs a push button with the grid step value it selects.
 */
using UnityEngine;

public class SnappingStep : MonoBehaviour
{
    public PushButton pushButton;
    public float step;
}
