/*
 * Drop target for drag and drop: owns a drop-zone rect, follows an item's pickup, enter, move and
 * leave, accepts or refuses a drop, and takes returned items.
 */
using UnityEngine;

namespace UI
{
    public interface IDraggableReceiver
    {
        RectTransform dropZone { get; }

        void Pickup(DraggableItem item, Vector2 position);
        void Leave(DraggableItem item);
        void Enter(DraggableItem item, Vector2 position);
        void Move(DraggableItem item, Vector2 position);
        bool Drop(DraggableItem item, Vector2 position);
        void Return(DraggableItem item, Vector2 position);
    }
}
