/*
 * Forwards editing, lifecycle, saving and shape queries to a serialized list of embedded lines.
 * Entering edit mode hides every line and leaving it shows them again. Destroying and moving
 * remove the lines, and `Destroyed` builds them again. `Save` has each line refresh its data
 * before returning the shared entity, and `Load` hands the saved entries back to the lines by
 * position. Single-shape queries go to the first line only, while the enumerator yields one shape
 * per line.
 */
using System.Collections.Generic;
using Geometry;
using UnityEngine;

namespace DrateLix.Builders
{
    public class EmbeddedLinesController : MonoBehaviour, IEditableObject, ISavable, IShapedObject
    {
        [SerializeField] private List<EmbeddedLine> m_embeddedLines;
        /// <summary>
        /// Assigned by `Create` for a new object or by `Load` from saved data; `Save` returns it as
        /// it stands.
        /// </summary>
        private EmbeddedLinesControllerEntity m_entity;

        [System.Serializable]
        public class EmbeddedLinesControllerEntity : GlobalEntity
        {
            /// <summary>
            /// Filled by `Create` in the same order as `m_embeddedLines`, because `Load` reads
            /// entry i back into line i.
            /// </summary>
            public List<EmbeddedLine.BaseEmbeddedLineEntity> embeddedLines = new List<EmbeddedLine.BaseEmbeddedLineEntity>();
        }

        public List<EmbeddedLine> embeddedLines => m_embeddedLines;

        public EmbeddedLinesControllerEntity entity
        {
            get => m_entity;
            set => m_entity = value;
        }

        public void InitFromScript(EmbeddedLine embeddedLine)
        {
            // Replaces any list set in the inspector with a list holding only the given line.
            m_embeddedLines = new List<EmbeddedLine>(1);
            embeddedLines.Add(embeddedLine);
        }

        public void BeginEditing()
        {
            m_embeddedLines.ForEach((line) => { line.HideLines(); });
        }

        public void EndEditing()
        {
            m_embeddedLines.ForEach((line) => { line.ShowLines(); });
        }

        public void WillBeDestroyed()
        {
            m_embeddedLines.ForEach((line) => { line.RemoveLines(); });
        }

        public void Destroyed()
        {
            m_embeddedLines.ForEach((line) => { line.BuildLines(); });
        }

        public void WillBeMoved()
        {
            // Moving removes the lines the same way destruction does.
            WillBeDestroyed();
        }

        public void WasMoved()
        {
        }

        public string savableName => "EmbeddedLinesController";

        public void Create()
        {
            // Each line first gets a fresh entity from `SetupAsNew`, and only then is that entity
            // recorded, so the order of entries matches the line order.
            entity = new EmbeddedLinesControllerEntity();
            foreach (EmbeddedLine el in m_embeddedLines)
            {
                el.SetupAsNew();
                entity.embeddedLines.Add(el.entity);
            }
        }

        public GlobalEntity Save()
        {
            // Each line refreshes its own saved data before the entity is returned.
            m_embeddedLines.ForEach((line) => { line.PrepareToSave(); });
            return entity;
        }

        public void Loaded(GlobalEntity savedEntity)
        {
        }

        public void Load(GlobalEntity savedEntity)
        {
            entity = savedEntity as EmbeddedLinesControllerEntity;
            // Matching is by index only: saved entry i is given to line i, which then rebuilds
            // itself from it.
            for (int i = 0; i < m_embeddedLines.Count; i++)
            {
                m_embeddedLines[i].entity = entity.embeddedLines[i];
                m_embeddedLines[i].SetupFromLoad();
            }
        }

        public ISavableBehaviorPolicy behaviorPolicy => ISavableBehaviorPolicy.Recreatable;

        public Shape GetShape(ShapeLayer mask, bool async = false)
        {
            // Only the first embedded line answers here and in the single-shape queries below; an
            // empty list throws `ArgumentOutOfRangeException`.
            return m_embeddedLines[0].GetShape(mask, async);
        }

        public Shape[] GetShapes(ShapeLayer mask, bool async = false)
        {
            return m_embeddedLines[0].GetShapes(mask, async);
        }

        public IEnumerator<Shape> GetShapesEnumerator(ShapeLayer mask, bool async = false)
        {
            // Lazily yields one shape per embedded line, in list order.
            for (int i = 0; i < m_embeddedLines.Count; i++)
            {
                yield return m_embeddedLines[i].GetShape(mask, async);
            }
        }

        public bool IsShapeObjectFor(GameObject gameObject)
        {
            return m_embeddedLines[0].IsShapeObjectFor(gameObject);
        }

        public ShapeLayer ObstacleForLayer(GameObjectInfo.PlacementDestination objectInfoPlacementDestination)
        {
            return m_embeddedLines[0].ObstacleForLayer(objectInfoPlacementDestination);
        }
    }

    /// <summary>
    /// Pairs a shape with the placement destination it applies to; both fields stay public and can
    /// be changed after construction.
    /// </summary>
    public class Blocker
    {
        public Shape shape;
        public GameObjectInfo.PlacementDestination placementDestination;

        public Blocker(Shape shape, GameObjectInfo.PlacementDestination placementDestination)
        {
            this.shape = shape;
            this.placementDestination = placementDestination;
        }
    }
}
