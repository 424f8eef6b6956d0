/*
 * Unity component that only stores a public TransformObject reference.
 */
using DrateLix.Roads;
using UnityEngine;

namespace DrateLix.Builders
{
    public class TransformObjectLink : MonoBehaviour
    {
        public TransformObject objectLink;
    }
}
