/*
 * A Unity component holding an inspector-editable list of line type ids.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DrateLix.Builders
{
    [Serializable]
    public class LineTypesProvider : MonoBehaviour
    {
        public List<TypeId> types;
    }
}
