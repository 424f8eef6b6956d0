/*
 * Unity component that only stores a public AuxiliaryIntersectionHandler reference.
 */
using DrateLix.Roads;
using DrateLix.Roads.Snapping;
using UnityEngine;

namespace DrateLix.Builders
{
    public class AuxiliaryTransformObjectLink : MonoBehaviour
    {
        public AuxiliaryIntersectionHandler objectLink;
    }
}
