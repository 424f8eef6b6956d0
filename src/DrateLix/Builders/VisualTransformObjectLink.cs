/*
 * Unity component that only stores a public VisualTransform reference.
 */
using DrateLix.Roads;
using UnityEngine;

namespace DrateLix.Builders
{
    public class VisualTransformObjectLink : MonoBehaviour
    {
        public VisualTransform objectLink;
    }
}
