// Replacement for NGUI: a draggable item driven by the OnDragStart, OnDrag(Vector2) and OnDragEnd
// messages the host sends; the drop surface is UICamera.hoveredObject.
using UnityEngine;

public class UIDragDropItem : MonoBehaviour
{
    protected Transform mTrans;
    private bool dragging;

    // The OnDragStart message handler.
    protected virtual void OnDragStart()
    {
        mTrans = transform;
        dragging = true;
        OnDragDropStart();
    }

    void OnDrag(Vector2 delta)
    {
        if (dragging)
        {
            OnDragDropMove(delta);
        }
    }

    void OnDragEnd()
    {
        if (dragging)
        {
            OnDragDropRelease(UICamera.hoveredObject);
        }
    }

    // Ends the drag as a drop on go.
    public void StopDragging(GameObject go)
    {
        if (dragging)
        {
            OnDragDropRelease(go);
        }
    }

    protected virtual void OnDragDropStart()
    {
    }

    protected virtual void OnDragDropMove(Vector2 delta)
    {
        mTrans.localPosition += (Vector3)delta;
    }

    protected virtual void OnDragDropRelease(GameObject surface)
    {
        dragging = false;
    }
}
