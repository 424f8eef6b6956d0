/*
 * Declares a MonoBehaviour component that has no fields and no behavior.
 */
using UnityEngine;

public class ServicableAirlinerInfoView : MonoBehaviour
{
}
