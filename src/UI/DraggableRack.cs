/*
 * Receiver that keeps dragged items inside a horizontal or vertical layout group and reorders them
 * by sibling index as the pointer moves. SetupItem re-parents an item and caches the group's
 * orientation, start side, padding and spacing. Move relies on those cached values, so an item
 * must pass through AddElement or Enter first. Pickup remembers the item's index so Return can
 * restore it, and the delegate hears about accepted drops and resets.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class DraggableRack : MonoBehaviour, IDraggableReceiver
    {
        public interface IDelegate
        {
            /// <summary>
            /// 放下
            /// </summary>
            void Dropped(MonoBehaviour item);
            void Reset(MonoBehaviour item);
        }

        /// <summary>
        /// When false, Drop refuses every item, so the receiver list sends it back to its starting
        /// receiver.
        /// </summary>
        [SerializeField]
        bool accepting = true;

        [SerializeField] private RectTransform m_container;
        [SerializeField] private HorizontalOrVerticalLayoutGroup m_group;
        [SerializeField] private DraggableItem m_prefab;
        [SerializeField] private RectTransform m_cacheContainer;


        Vector2 half = new Vector2(0.5f, 0.5f);

        private float m_startPadding;
        private float m_spacing;
        private bool m_isHorizontal;
        private bool m_reversed;

        private int m_previousPos;

        private IDelegate m_delegate;

        private ListItemCache<DraggableItem> m_cache;

        private void Awake()
        {
            InitCache();
        }

    #region API
        public void SetDelegate(IDelegate dlg)
        {
            m_delegate = dlg;
        }

        public void AddElement(DraggableItem item)
        {
            SetupItem(item);
        }

        public void RemoveElement(DraggableItem item)
        {
            m_cache.DestroyItem(item);
        }

        public void Clear()
        {
            InitCache();
            m_cache.ClearTargetList();
        }
    #endregion

    #region IDraggableReceiver
        public RectTransform dropZone => this.transform as RectTransform;

        public void Pickup(DraggableItem item, Vector2 position)
        {
            // Saved for Return, which restores this index if the drop fails.
            m_previousPos = item.rectTransform.GetSiblingIndex();
        }

        public void Leave(DraggableItem item)
        {
            m_cache.Forget(item);
        }

        public void Enter(DraggableItem item, Vector2 position)
        {
            SetupItem(item);
        }

        public void Move(DraggableItem item, Vector2 position)
        {
            Vector2 localPosition = Vector2.zero;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(m_container, position, null, out localPosition);
            // Adding size times pivot moves the origin from the pivot to the container's
            // lower-left corner, so pos becomes a distance from the left or bottom edge.
            localPosition += m_container.rect.size * m_container.pivot;  //取坐标绝对值


            float startPadding = m_startPadding;

            System.Func<RectTransform, float> getSizeDelegate = m_isHorizontal ? (RectTransform rect) => rect.sizeDelta.x : (RectTransform rect) => rect.sizeDelta.y;
            System.Func<int, int> nextIndexCalc = m_reversed ? (int prevIndex) => prevIndex - 1 : (int prevIndex) => prevIndex + 1;


            float pos = m_isHorizontal ? localPosition.x : localPosition.y;

            int begin = m_reversed ? m_container.childCount - 1 : 0;
            int end = m_reversed ? 0 : m_container.childCount - 1;
            int index = begin;

            // Walks children from the start side, adding half of each size to reach that child's
            // centre; a pointer before that centre picks this index. The last child is never
            // tested. Example with padding 10, spacing 5 and widths of 100: pos 40 stops at index
            // 0 (centre 60), while pos 70 moves on to 115 + 50 = 165 and stops at index 1.
            for (; index != end; index = nextIndexCalc(index))
            {

                float delta = getSizeDelegate(m_container.GetChild(index).transform as RectTransform) / 2;
                startPadding += delta;
                if (startPadding > pos)
                {
                    break;
                }

                startPadding += delta;
                startPadding += m_spacing;
                
            }

            // Left-to-right horizontal and top-aligned vertical racks use index as is. The other
            // orders mirror it to childCount - index - 1.
            int setIndex = ((!m_reversed && m_isHorizontal) || (m_reversed && !m_isHorizontal)) ? index : m_container.childCount - index - 1;

            item.rectTransform.SetSiblingIndex(setIndex);

        }

        public bool Drop(DraggableItem item, Vector2 position)
        {
            if (accepting)
            {
                if (m_delegate != null)
                {
                    m_delegate.Dropped(item.dataObject);
                }
                Move(item, position);
            }
            // The caller uses this result to decide whether to send the item back.
            return accepting;
        }

        public void Return(DraggableItem item, Vector2 position)
        {
            item.rectTransform.SetSiblingIndex(m_previousPos);
            if (m_delegate != null)
            {
                m_delegate.Reset(item.dataObject);
            }
        }
    #endregion

        private void SetupItem(DraggableItem item)
        {
            item.rectTransform.pivot = half;
            item.rectTransform.SetParent(m_container);
            // SetParent keeps world scale by default, which can change localScale, so it is reset
            // here.
            item.rectTransform.localScale = Vector3.one;          

            // Recomputed on each setup, so alignment changes are picked up. Right alignment
            // reverses a horizontal rack and top alignment reverses a vertical one, and the
            // padding on that side becomes the starting offset.
            m_isHorizontal = m_group is HorizontalLayoutGroup;

            if (m_isHorizontal)
            {
                m_reversed = m_group.childAlignment == TextAnchor.LowerRight || m_group.childAlignment == TextAnchor.MiddleRight || m_group.childAlignment == TextAnchor.UpperRight;
                m_startPadding = m_reversed ? m_group.padding.right : m_group.padding.left;
            }
            else
            {
                m_reversed = m_group.childAlignment == TextAnchor.UpperLeft || m_group.childAlignment == TextAnchor.UpperCenter || m_group.childAlignment == TextAnchor.UpperRight;
                m_startPadding = m_reversed ? m_group.padding.top : m_group.padding.bottom;
            }

            m_spacing = m_group.spacing;
            m_spacing = m_group.spacing;

        }


        public DraggableItem CreateDraggable()
        {
            var obj = m_cache.CreateListItem();
            obj.rectTransform.pivot = Vector2.zero;
            return obj;
        }

        void InitCache() 
        {
            if (m_cache == null)
            {
                m_cache = new ListItemCache<DraggableItem>(m_cacheContainer, m_container, m_prefab);
            }
        }

    }
}
