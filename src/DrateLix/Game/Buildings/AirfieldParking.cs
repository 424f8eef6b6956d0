/*
 * An empty Unity component with no fields or behaviour of its own.
 */
using UnityEngine;

namespace DrateLix.Game.Buildings
{
    public class AirfieldParking : MonoBehaviour
    {
    }
}
