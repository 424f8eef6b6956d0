using System.Collections.Generic;
using UnityEngine;

namespace UI
{
    /// <summary>
    /// Receiver that snaps items to a grid of cells: column x from the left, row y from the top.
    /// An item wider than what is left of its row goes on at the row's start through a clone, as
    /// a flight running past midnight goes on the next morning. The delegate hears of picks,
    /// moves and drops with the cell.
    /// </summary>
    public class DraggableTable : MonoBehaviour, IDraggableReceiver
    {
        public interface IDelegate
        {
            void Picked(MonoBehaviour item, int x, int y);
            void Moved(MonoBehaviour item, int x, int y, List<MonoBehaviour> clones);
            void Left(MonoBehaviour item);
            /// <summary>
            /// False refuses the drop and the item goes back where it came from.
            /// </summary>
            bool Dropped(MonoBehaviour item, int x, int y, List<MonoBehaviour> clones);
            /// <summary>
            /// After an accepted drop, once the item has settled in its cell.
            /// </summary>
            void Dropped(MonoBehaviour item, List<MonoBehaviour> clones);
            void Reset(MonoBehaviour item, List<MonoBehaviour> clones);
            void Clone(MonoBehaviour draggableItem, MonoBehaviour clonedItem);
        }

        private class Element
        {
            public int x;
            public int y;
            public DraggableItem clone;
        }

        [SerializeField] private RectTransform m_container;
        [SerializeField] private DraggableItem m_prefab;
        [SerializeField] private RectTransform m_cacheContainer;
        /// <summary>
        /// A 15-minute column and a ramp row of the schedule.
        /// </summary>
        [SerializeField] private Vector2 m_cellSize = new Vector2(17f, 107f);
        [SerializeField] private int m_columns = 96;

        private static readonly Vector2 s_topLeft = new Vector2(0f, 1f);

        private readonly Dictionary<DraggableItem, Element> m_elements = new Dictionary<DraggableItem, Element>();
        private ListItemCache<DraggableItem> m_cache;
        private IDelegate m_delegate;
        private int m_pickedX;
        private int m_pickedY;

        private ListItemCache<DraggableItem> cache => m_cache ?? (m_cache = new ListItemCache<DraggableItem>(m_cacheContainer, m_container, m_prefab));

        public RectTransform dropZone => transform as RectTransform;

        public void SetDelegate(IDelegate dlg)
        {
            m_delegate = dlg;
        }

        public DraggableItem CreateDraggable()
        {
            return cache.CreateListItem();
        }

        public void AddElement(DraggableItem item, int x, int y)
        {
            Adopt(item);
            Place(item, x, y);
        }

        public void MoveElement(DraggableItem item, int x, int y)
        {
            Place(item, x, y);
        }

        /// <summary>
        /// The item leaves the table for another list; only its clone goes back to the pool.
        /// </summary>
        public void RemoveElement(DraggableItem item)
        {
            RemoveClone(item);
            m_elements.Remove(item);
            cache.Forget(item);
        }

        public void Clear()
        {
            foreach (var item in new List<DraggableItem>(m_elements.Keys))
            {
                RemoveClone(item);
                cache.DestroyItem(item);
            }
            m_elements.Clear();
            cache.ClearTargetList();
        }

        #region IDraggableReceiver
        public void Pickup(DraggableItem item, Vector2 position)
        {
            var element = m_elements[item];
            m_pickedX = element.x;
            m_pickedY = element.y;
            m_delegate?.Picked(item.dataObject, m_pickedX, m_pickedY);
        }

        public void Leave(DraggableItem item)
        {
            RemoveElement(item);
            m_delegate?.Left(item.dataObject);
        }

        public void Enter(DraggableItem item, Vector2 position)
        {
            Adopt(item);
            Move(item, position);
        }

        public void Move(DraggableItem item, Vector2 position)
        {
            var (x, y) = GetCell(item, position);
            Place(item, x, y);
            m_delegate?.Moved(item.dataObject, x, y, GetClones(item));
        }

        public bool Drop(DraggableItem item, Vector2 position)
        {
            var (x, y) = GetCell(item, position);
            Place(item, x, y);
            if (m_delegate != null && !m_delegate.Dropped(item.dataObject, x, y, GetClones(item)))
            {
                return false;
            }
            m_delegate?.Dropped(item.dataObject, GetClones(item));
            return true;
        }

        public void Return(DraggableItem item, Vector2 position)
        {
            Place(item, m_pickedX, m_pickedY);
            m_delegate?.Reset(item.dataObject, GetClones(item));
        }
        #endregion

        private void Adopt(DraggableItem item)
        {
            item.rectTransform.SetParent(m_container, false);
            item.rectTransform.anchorMin = item.rectTransform.anchorMax = item.rectTransform.pivot = s_topLeft;
            item.rectTransform.localScale = Vector3.one;
        }

        /// <summary>
        /// The cell under the item's left edge, rounded to the nearest column.
        /// </summary>
        private (int, int) GetCell(DraggableItem item, Vector2 position)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(m_container, position, null, out Vector2 local);
            Rect rect = m_container.rect;
            float left = local.x - rect.xMin - item.dragOffset.x - item.rectTransform.rect.width / 2f;
            float top = rect.yMax - local.y;
            int rows = Mathf.Max(1, Mathf.RoundToInt(rect.height / m_cellSize.y));
            return (Mathf.Clamp(Mathf.RoundToInt(left / m_cellSize.x), 0, m_columns - 1),
                Mathf.Clamp(Mathf.FloorToInt(top / m_cellSize.y), 0, rows - 1));
        }

        private void Place(DraggableItem item, int x, int y)
        {
            if (!m_elements.TryGetValue(item, out var element))
            {
                element = m_elements[item] = new Element();
            }
            element.x = x;
            element.y = y;
            var position = new Vector2(x * m_cellSize.x, -y * m_cellSize.y);
            item.rectTransform.anchoredPosition = position;

            // What runs past the row's end goes on at its start, one row length to the left.
            bool overflows = position.x + item.rectTransform.rect.width > m_columns * m_cellSize.x;
            if (overflows && element.clone == null)
            {
                element.clone = cache.CreateListItem();
                Adopt(element.clone);
                element.clone.SetInteractive(false);
                m_delegate?.Clone(item.dataObject, element.clone.dataObject);
            }
            else if (!overflows)
            {
                RemoveClone(item);
            }
            if (element.clone != null)
            {
                element.clone.rectTransform.anchoredPosition = position - new Vector2(m_columns * m_cellSize.x, 0f);
            }
        }

        private void RemoveClone(DraggableItem item)
        {
            if (m_elements.TryGetValue(item, out var element) && element.clone != null)
            {
                element.clone.SetInteractive(true);
                cache.DestroyItem(element.clone);
                element.clone = null;
            }
        }

        private List<MonoBehaviour> GetClones(DraggableItem item)
        {
            var clones = new List<MonoBehaviour>();
            if (m_elements.TryGetValue(item, out var element) && element.clone != null)
            {
                clones.Add(element.clone.dataObject);
            }
            return clones;
        }
    }
}
