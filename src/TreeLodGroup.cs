/*
 * Holds inspector-set lists of meshes and materials, with no behaviour of its own.
 */
using UnityEngine;
using System.Collections.Generic;

public class TreeLodGroup : MonoBehaviour {
    public List<Mesh> meshes;
	public List<Material> materials;
}
