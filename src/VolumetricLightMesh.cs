using UnityEngine;

/// <summary>
/// Builds a see-through glow mesh into this object's MeshFilter: a pyramid for a spot light or
/// three crossed quads for a point light. Because of ExecuteInEditMode, Start and Update also run
/// in the editor.
/// </summary>
[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(Light))]
[ExecuteInEditMode]
public class VolumetricLightMesh : MonoBehaviour {

    /// <summary>
    /// Controls the maximum opacity of the light mesh. This allows for tweaking and balancing
    /// of the meshes opacity without having to adjust the actual color of the light.
    /// 
    /// Values should be in the range [0,1] where 1 is fully opaque (at the position of the light mesh) and 0 is
    /// completely transparent (as if the mesh didn't exist at all). This value is directly multiplied with the alpha channel of the light's
    /// color. 
    /// </summary>
    public float maximumOpacity = 0.25f;

    /// <summary>
    /// Zero or less means "take the range from the Light". Once it is positive it is kept, so later
    /// range changes on the Light are not picked up.
    /// </summary>
    [SerializeField]
    private float lightRange = -1;

    [SerializeField]
    private Vector3 m_meshOffset = Vector3.zero;

    private MeshFilter filter;
    private Light m_light;
    private Mesh mesh;
    /// <summary>
    /// Read only in Start, so changing the Light's type later does not switch the mesh shape.
    /// </summary>
    private LightType m_meshType;

    private void Start()
    {
        //Use baseline methods first to setup the necessary components and variables.
        filter = GetComponent<MeshFilter>();
        m_light = GetComponent<Light>();

        //Save the lights type so we know what kind of mesh to build.
        m_meshType = m_light.type;

        //Make sure this mesh is attached to a supported light type.
        if (!(m_meshType == LightType.Point || m_meshType == LightType.Spot)) {
            // This only logs. The build still runs, and BuildMesh then leaves the mesh unchanged.
            Debug.LogError("Attached Volumetric Light Mesh to a non-supported Light Type. Please use Spotlight or Point lights.");
        }

        //Finally, build the mesh.
        UpdateMesh(); 
    }
	
    private void Update () {
        //Constantly update the mesh within the Editor.
        //This wouldn't update when the application is played however, no need to call while playing.
        if (!Application.isPlaying) {
            // In edit mode a fresh Mesh is built every frame, so angle, colour and opacity edits
            // show at once. In play mode only Start builds it.
            UpdateMesh();
        }
	}

    private void UpdateMesh()
    {
        Mesh previous = mesh;
        mesh = BuildMesh();
        filter.mesh = mesh;
        if (previous != null && previous != mesh) {
            if (Application.isPlaying) {
                Destroy(previous);
            }
            else {
                DestroyImmediate(previous);
            }
        }
    }

    #region Mesh Builders
    /// <summary>
    /// Determines what kind of mesh to create based on the light type this mesh is attached to.
    /// </summary>
    /// <returns>A mesh begotten from the BuildSpotlightMesh and BuildPointLightMesh methods.</returns>
    private Mesh BuildMesh()
    {
        //If the light range hasn't been initialized, grab the lights range.
        if (lightRange <= 0) {
            lightRange = m_light.range;
        }

        //Build a mesh based on the lights type.
        switch (m_meshType) {
            case LightType.Spot:
                mesh = BuildSpotLightMesh();
                break;
            case LightType.Point:
                mesh = BuildPointLightMesh();
                break;
            // Other light types return whatever mesh already holds, which is null on the first
            // build, so the MeshFilter is cleared.
            default:
                break;
        }

        return mesh;
    }

    /// <summary>
    /// Creates a mesh represented as a pyramid matching the size of the parent light's angle and range.
    /// </summary>
    /// <returns>Pyramid mesh sized to its parent light's angle and range.</returns>
    private Mesh BuildSpotLightMesh()
    {
        mesh = new Mesh();
        //Take half the spot angle (1/2 the angle from - to +), and convert degrees into radians.
        float tanHorzontal = m_light.spotAngle * 0.5f * Mathf.Deg2Rad;
        //Use the tangent on the desired angle and the range to calculate the side, width, and height of the mesh.
        float xySide = Mathf.Tan(tanHorzontal) * lightRange;

        //Calculate the the position of the vertices to form the spotlight mesh.
        mesh.vertices = new Vector3[] {
            m_meshOffset, //Always have the first vertex sitting at the parent pivot + offset.
            new Vector3(xySide, xySide, lightRange) + m_meshOffset, //Top Right Vertex
            new Vector3(-xySide, xySide, lightRange) + m_meshOffset, //Top Left Vertex
            new Vector3(-xySide,-xySide, lightRange) + m_meshOffset, //Bottom Left Vertex
            new Vector3(xySide,-xySide, lightRange) + m_meshOffset }; //Bottom Right Vertex

        // There is one colour per vertex, in vertex order. Only the apex carries alpha, so the
        // glow fades to zero at the light's range.
        mesh.colors = new Color[] {
            new Color(m_light.color.r, m_light.color.g, m_light.color.b, m_light.color.a * maximumOpacity),
            new Color(m_light.color.r, m_light.color.g, m_light.color.b, 0),
            new Color(m_light.color.r, m_light.color.g, m_light.color.b, 0),
            new Color(m_light.color.r, m_light.color.g, m_light.color.b, 0),
            new Color(m_light.color.r, m_light.color.g, m_light.color.b, 0) };

        // Vertices are assigned before triangles so every index is in range when Unity checks it.
        // Only the four sides are built, and the far end stays open.
        mesh.triangles = new int[] {
            0,1,2,
            0,2,3,
            0,3,4,
            0,4,1}; //Make [0,1,2,3,4] into a pyramid.

        //Return the created mesh.
        return mesh;
    }

    /// <summary>
    /// Writes four vertices and UVs at vertexIndex and six indices at triangleIndex, then advances
    /// both. The arrays must have room. quadSize is half the side, so a quad spans 2 * quadSize.
    /// </summary>
    private void BuildQuad(Vector3 axis, float quadSize, ref int vertexIndex, Vector3[] verticies,
    Vector2[] uvs, ref int triangleIndex, int[] triangles)
    {
        // The Vector3 values convert to Vector2 by dropping z, which is zero here.
        Vector2[] createdVerts = new Vector2[] {
        new Vector3(-quadSize, quadSize),
        new Vector3(quadSize, quadSize),
        new Vector3(quadSize,-quadSize),
        new Vector3(-quadSize,-quadSize) };

        int start = vertexIndex;

        System.Func<Vector2, Vector3> arrange;
        // (1,1,0) lays the quad in XY, (1,0,1) in XZ and (0,1,1) in YZ. Any other axis falls back
        // to XY.
        if(axis == new Vector3(1, 1, 0)) {
            arrange =  (v2) => new Vector3(v2.x, v2.y, 0); 
        }
        else if (axis == new Vector3(1,0,1)) {
            arrange = (v2) => new Vector3(v2.x, 0, v2.y);
        }
        else if(axis == new Vector3(0, 1, 1)) {
            arrange = (v2) => new Vector3(0, v2.x, v2.y);
        }
        else { arrange = (v2) => new Vector3(v2.x, v2.y, 0); }

        verticies[vertexIndex + 0] = arrange(createdVerts[0]) + m_meshOffset;
        verticies[vertexIndex + 1] = arrange(createdVerts[1]) + m_meshOffset;
        verticies[vertexIndex + 2] = arrange(createdVerts[2]) + m_meshOffset;
        verticies[vertexIndex + 3] = arrange(createdVerts[3]) + m_meshOffset;

        uvs[vertexIndex + 0] = new Vector2(0, 0);
        uvs[vertexIndex + 1] = new Vector2(1, 0);
        uvs[vertexIndex + 2] = new Vector2(1, 1);
        uvs[vertexIndex + 3] = new Vector2(0, 1);

        // The quad is split along the diagonal from corner 1 to corner 3.
        triangles[triangleIndex++] = start;
        triangles[triangleIndex++] = start + 1;
        triangles[triangleIndex++] = start + 3;
        triangles[triangleIndex++] = start + 1;
        triangles[triangleIndex++] = start + 2;
        triangles[triangleIndex++] = start + 3;

        vertexIndex += 4;
    }

    private Mesh BuildPointLightMesh()
    {
        mesh = new Mesh();

        int vertexIndex = 0;
        int triangleIndex = 0;
        //now it's three naive orthogonal quads stacked, and they are cheaper triangles.
        int trianglesPerFace = 3;
        int cubeFaces = 2 * trianglesPerFace;
        // Three quads of four vertices each give 12 vertices.
        int verticiesPerFace = 4 * trianglesPerFace;

        Vector3[] vertices = new Vector3[verticiesPerFace];
        Vector2[] uvs = new Vector2[verticiesPerFace];

        int[] triangles = new int[cubeFaces * 3 * trianglesPerFace];

        BuildQuad(new Vector3(1, 1, 0), lightRange, ref vertexIndex, vertices, uvs, ref triangleIndex, triangles);
        BuildQuad(new Vector3(1, 0, 1), lightRange, ref vertexIndex, vertices, uvs, ref triangleIndex, triangles);
        BuildQuad(new Vector3(0, 1, 1), lightRange, ref vertexIndex, vertices, uvs, ref triangleIndex, triangles);

        mesh.vertices = vertices;
        mesh.uv = uvs;
        mesh.triangles = triangles;

        // Every vertex gets the same alpha, so this shape has no per-vertex fade. The count must
        // equal the 12 vertices.
        mesh.colors = new Color[] {
            new Color(m_light.color.r, m_light.color.g, m_light.color.b, m_light.color.a * maximumOpacity),
            new Color(m_light.color.r, m_light.color.g, m_light.color.b, m_light.color.a * maximumOpacity),
            new Color(m_light.color.r, m_light.color.g, m_light.color.b, m_light.color.a * maximumOpacity),
            new Color(m_light.color.r, m_light.color.g, m_light.color.b, m_light.color.a * maximumOpacity),
            new Color(m_light.color.r, m_light.color.g, m_light.color.b, m_light.color.a * maximumOpacity),
            new Color(m_light.color.r, m_light.color.g, m_light.color.b, m_light.color.a * maximumOpacity),
            new Color(m_light.color.r, m_light.color.g, m_light.color.b, m_light.color.a * maximumOpacity),
            new Color(m_light.color.r, m_light.color.g, m_light.color.b, m_light.color.a * maximumOpacity),
            new Color(m_light.color.r, m_light.color.g, m_light.color.b, m_light.color.a * maximumOpacity),
            new Color(m_light.color.r, m_light.color.g, m_light.color.b, m_light.color.a * maximumOpacity),
            new Color(m_light.color.r, m_light.color.g, m_light.color.b, m_light.color.a * maximumOpacity),
            new Color(m_light.color.r, m_light.color.g, m_light.color.b, m_light.color.a * maximumOpacity) };

        return mesh;
    }
    #endregion

}
