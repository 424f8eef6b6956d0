/*
 * Builds a wall mesh between two scene transforms and holds test scaffolding for the DrateLix
 * component model. On Awake, GenerateWall creates a component-model "Wall" object with a
 * MeshFilter and a MeshRenderer, then Generate extrudes a thin, tall profile along a ground-level
 * curve between m_from and m_to into mesh. Its Update and LateUpdate forward Unity's frame
 * callbacks to the GameObjects service. PrimitiveHelper caches Unity's built-in primitive meshes
 * per type, and TestComponent spawns an object carrying TestComponent2 on its first Update.
 */
using System;
using System.Collections.Generic;
using ExtensionMethods;
using DrateLix.ComponentModel;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.Rendering;
using Component = DrateLix.ComponentModel.Component;
using GameObject = DrateLix.ComponentModel.GameObject;
using MeshFilter = DrateLix.ComponentModel.MeshFilter;
using MeshRenderer = DrateLix.ComponentModel.MeshRenderer;
using Transform = UnityEngine.Transform;

namespace DrateLix.Builders.Terminals.Temp
{
    public class GenerateWall : MonoBehaviour
    {
        [SerializeField] private Transform m_from;
        [SerializeField] private Transform m_to;
        [SerializeField] private Material[] m_materials;

        private OrientedPoint[] m_orientedPoints = new OrientedPoint[2];
        private Bezier3D m_bezier3D = new LineBezier3D(Vector3.zero, Vector3.zero);
        private MeshInfo m_meshInfo = new MeshInfo();
        /// <summary>
        /// Created in Awake and handed to the Wall object's MeshFilter; it is also the target that
        /// Generate writes into.
        /// </summary>
        public Mesh mesh;

        private ExtrudeShape m_extrudeShape;

        /// <summary>
        /// Built on first access and then cached. The profile has a half-width of 0.25, so x runs
        /// from -0.25 to 0.25, and it is 7 tall with its base at y = 0. Its corners go bottom-left,
        /// top-left, top-right, bottom-right, each with a downward normal. The third Vertex
        /// argument is 0 on the base and 1 on the top.
        /// </summary>
        private ExtrudeShape extrudeShape
        {
            get
            {
                if (m_extrudeShape == null)
                {
                    Vector3 normal = Vector3.down;
                    float width = 0.5f;
                    float height = 7f;

                    width /= 2f;
                    
                    m_extrudeShape = new ExtrudeShape()
                    {
                        vertices = new ExtrudeShape.Vertex[]
                        {
                            new ExtrudeShape.Vertex(new Vector2(-width + 0f, 0f), normal, 0f,width),
                            new ExtrudeShape.Vertex(new Vector2(-width + 0f, 0f + height), normal, 1f,width),
                            new ExtrudeShape.Vertex(new Vector2(width, 0f + height), normal, 1f,width),
                            new ExtrudeShape.Vertex(new Vector2(width, 0f), normal, 0f,width),
                        },
                    };
                }
                return m_extrudeShape;
            }
        }


        private void Awake()
        {
            mesh = new Mesh();

            var test = new GameObject("Wall")
            {
                transform =
                {
                    localPosition = new Vector3(0f, 0f, 0f)
                }
            };

            test.AddComponent<MeshFilter>().mesh = mesh;
            
            var renderer = test.AddComponent<MeshRenderer>();
            // Three slots are allocated, and the loop fills one per entry of m_materials, each
            // casting shadows from both faces.
            renderer.items = new RendererItem[3];

            for (int i = 0; i < m_materials.Length; i++)
            {
                renderer.items[i] = new RendererItem(m_materials[i])
                {
                    shadowCastingMode = ShadowCastingMode.TwoSided
                };
            }

            // Runs after the Wall object exists so its mesh is filled at start-up; m_from and m_to
            // must already be assigned by this point.
            Generate();
        }

        /// <summary>
        /// Builds a chain of three component-model objects, each parented to the previous one and
        /// offset 5 along local x: cube1 with a cube, sphere1 with a cylinder mesh, and capsule1
        /// with a capsule. They use m_materials[0], [1] and [2] in that order. Afterwards sphere1
        /// is moved in world space and the root cube is deactivated.
        /// </summary>
        private void ComponentModel()
        {
            //cube
            GameObject cubeGameObject = new GameObject("cube1");
            cubeGameObject.transform.localPosition = new Vector3(5, 0, 0);

            var renderer = cubeGameObject.AddComponent<MeshFilter>();
            renderer.mesh = PrimitiveHelper.GetPrimitiveMesh(PrimitiveType.Cube);

            cubeGameObject.AddComponent<MeshRenderer>().items = new RendererItem[]
            {
                new RendererItem(m_materials[0])
            };

            GameObject sphereGameObject = new GameObject("sphere1", cubeGameObject.transform);
            sphereGameObject.transform.localPosition = new Vector3(5, 0, 0);

            renderer = sphereGameObject.AddComponent<MeshFilter>();
            renderer.mesh = PrimitiveHelper.GetPrimitiveMesh(PrimitiveType.Cylinder);

            sphereGameObject.AddComponent<MeshRenderer>().items = new RendererItem[]
            {
                new RendererItem(m_materials[1])
            };

            //capsule
            GameObject capsuleGameObject = new GameObject("capsule1", sphereGameObject.transform)
            {
                transform =
                {
                    localPosition = new Vector3(5, 0, 0)
                }
            };

            renderer = capsuleGameObject.AddComponent<MeshFilter>();
            renderer.mesh = PrimitiveHelper.GetPrimitiveMesh(PrimitiveType.Capsule);

            capsuleGameObject.AddComponent<MeshRenderer>().items = new RendererItem[]
            {
                new RendererItem(m_materials[2])
            };

            sphereGameObject.transform.position = new Vector3(20, 0, 0);
            cubeGameObject.SetActive(false);
        }

        /// <summary>
        /// Builds the same chain with Unity's own types. SetParent with false keeps the local
        /// offsets, so the objects start at world x = 5, 10 and 15. Moving sphere2 to world x = 20
        /// carries capsule1 to x = 25, given no parent rotation or scale. Deactivating cube2 hides
        /// its children as well.
        /// </summary>
        private void UnityComponentModel()
        {
            //cube
            UnityEngine.GameObject cubeGameObject = new UnityEngine.GameObject("cube2");
            cubeGameObject.transform.localPosition = new Vector3(5, 0, 0);

            cubeGameObject.AddComponent<UnityEngine.MeshFilter>().mesh =
                PrimitiveHelper.GetPrimitiveMesh(PrimitiveType.Cube);

            cubeGameObject.AddComponent<UnityEngine.MeshRenderer>().materials =
                m_materials.GetRange(0, 1);

            UnityEngine.GameObject sphereGameObject = new UnityEngine.GameObject("sphere2");
            sphereGameObject.transform.SetParent(cubeGameObject.transform, false);
            sphereGameObject.transform.localPosition = new Vector3(5, 0, 0);

            sphereGameObject.AddComponent<UnityEngine.MeshFilter>().mesh =
                PrimitiveHelper.GetPrimitiveMesh(PrimitiveType.Cylinder);
            sphereGameObject.AddComponent<UnityEngine.MeshRenderer>().materials =
                m_materials.GetRange(1, 1);

            //capsule
            UnityEngine.GameObject capsuleGameObject = new UnityEngine.GameObject("capsule1");
            capsuleGameObject.transform.SetParent(sphereGameObject.transform, false);

            capsuleGameObject.transform.localPosition = new Vector3(5, 0, 0);

            capsuleGameObject.AddComponent<UnityEngine.MeshFilter>().mesh =
                PrimitiveHelper.GetPrimitiveMesh(PrimitiveType.Capsule);

            capsuleGameObject.AddComponent<UnityEngine.MeshRenderer>().materials =
                m_materials.GetRange(2, 1);

            sphereGameObject.transform.position = new Vector3(20, 0, 0);
            cubeGameObject.SetActive(false);
        }

        /// <summary>
        /// Everything is flattened to y = 0, and the control point is the midpoint of the ends, so
        /// the quadratic curve is a straight segment. For example, from (0, 2, 0) to (4, 5, 8) the
        /// control point is (2, 0, 4), giving a line from (0, 0, 0) to (4, 0, 8). The sampled path
        /// is extruded into m_meshInfo and written into mesh. It can be called again after the
        /// transforms move.
        /// </summary>
        public void Generate()
        {
            var pos = Vector3.Lerp(m_from.position, m_to.position, 0.5f) + new Vector3(0,0,0);
            pos.y = 0;
            m_bezier3D = new QuadraticBezier3D(new Vector3(m_from.position.x, 0, m_from.position.z),
                pos,
                new Vector3(m_to.position.x, 0, m_to.position.z));
            SplineUtilities.Extrude(m_meshInfo, extrudeShape, m_bezier3D.GenerateAndApplyPathToArray(m_orientedPoints),
                false);

            m_meshInfo.ToMesh(mesh, Vector3.zero);
        }

        private void Update()
        {
            // Forwards Unity's per-frame Update to the GameObjects service from
            // DependencyResolver; LateUpdate below does the same for the late phase.
            DependencyResolver.Get<GameObjects>(true).UnityUpdate();
        }

        private void LateUpdate()
        {
            DependencyResolver.Get<GameObjects>(true).UnityLateUpdate();
        }
    }

    public static class PrimitiveHelper
    {
        /// <summary>
        /// Holds one mesh per primitive type, filled on first request; no code here removes
        /// entries.
        /// </summary>
        static Dictionary<PrimitiveType, Mesh> primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();

        /// <summary>
        /// With a collider, Unity's CreatePrimitive is used as is. Without one, a GameObject named
        /// after the type gets a MeshFilter sharing the cached mesh and a MeshRenderer with no
        /// material set.
        /// </summary>
        public static UnityEngine.GameObject CreatePrimitive(PrimitiveType type, bool withCollider)
        {
            if (withCollider)
            {
                return UnityEngine.GameObject.CreatePrimitive(type);
            }
            else
            {
                UnityEngine.GameObject gameObject = new UnityEngine.GameObject(type.ToString());
                gameObject.AddComponent<UnityEngine.MeshFilter>().sharedMesh = PrimitiveHelper.GetPrimitiveMesh(type);
                gameObject.AddComponent<UnityEngine.MeshRenderer>();

                return gameObject;
            }
        }

        public static Mesh GetPrimitiveMesh(PrimitiveType type)
        {
            if (!primitiveMeshes.ContainsKey(type))
            {
                CreatePrimitiveMesh(type);
            }

            return primitiveMeshes[type];
        }

        /// <summary>
        /// Creates a temporary primitive only to take its sharedMesh, then destroys the GameObject.
        /// Object.Destroy removes the object at the end of the frame but not the mesh asset it
        /// referenced, so the cached mesh stays usable.
        /// </summary>
        static Mesh CreatePrimitiveMesh(PrimitiveType type)
        {
            UnityEngine.GameObject gameObject = UnityEngine.GameObject.CreatePrimitive(type);
            Mesh mesh = gameObject.GetComponent<UnityEngine.MeshFilter>().sharedMesh;
            UnityEngine.Object.Destroy(gameObject);
            primitiveMeshes[type] = mesh;

            return mesh;
        }
    }

    public class TestComponent : Component
    {
        private GameObject m_testGameObject;
        
        public override void Awake()
        {
            base.Awake();
            
        }

        public override void Start()
        {
            base.Start();
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
        }

        public override void Update()
        {
            base.Update();

            // The field is null only until the first Update, so test2 is created once, with no
            // parent and a TestComponent2 attached.
            if (m_testGameObject == null)
            {
                m_testGameObject = new GameObject("test2", null, new Type[] { typeof(TestComponent2) });
            }
        }
    }

    public class TestComponent2 : Component
    {
        public override void Awake()
        {
            base.Awake();
        }

        public override void Start()
        {
            base.Start();
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
        }

        public override void Update()
        {
            base.Update();
        }
    }
}
