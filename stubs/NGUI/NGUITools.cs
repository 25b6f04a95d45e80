// Replacement for NGUI: AddChild, widget bounds and the pointer's hovered object.
using UnityEngine;

public static class NGUITools
{
    // A copy of prefab under parent at local zero, no rotation, scale one, on the parent's layer.
    public static GameObject AddChild(GameObject parent, GameObject prefab)
    {
        GameObject go = (GameObject)Object.Instantiate(prefab, parent.transform);
        Transform t = go.transform;
        t.localPosition = Vector3.zero;
        t.localRotation = Quaternion.identity;
        t.localScale = Vector3.one;
        go.layer = parent.layer;
        return go;
    }
}

public static class NGUIMath
{
    // Bounds, in t's space, of the enabled widgets on t and its active descendants; each widget is
    // width x height centred on its position.
    public static Bounds CalculateRelativeWidgetBounds(Transform t)
    {
        Vector3 min = Vector3.zero;
        Vector3 max = Vector3.zero;
        bool any = false;
        Collect(t, Vector3.zero, Vector3.one, ref any, ref min, ref max);
        return new Bounds((min + max) * 0.5f, max - min);
    }

    private static void Collect(Transform t, Vector3 offset, Vector3 scale, ref bool any, ref Vector3 min, ref Vector3 max)
    {
        foreach (Component c in t.gameObject.components)
        {
            UIWidget w = c as UIWidget;
            if (w == null || !w.enabled)
            {
                continue;
            }
            Vector3 half = new Vector3(w.width * scale.x / 2f, w.height * scale.y / 2f, 0f);
            Vector3 lo = offset - half;
            Vector3 hi = offset + half;
            min = any ? new Vector3(System.Math.Min(min.x, lo.x), System.Math.Min(min.y, lo.y), 0f) : lo;
            max = any ? new Vector3(System.Math.Max(max.x, hi.x), System.Math.Max(max.y, hi.y), 0f) : hi;
            any = true;
        }
        foreach (Transform child in t.children)
        {
            if (!child.gameObject.activeSelf)
            {
                continue;
            }
            Vector3 p = child.localPosition;
            Vector3 s = child.localScale;
            Vector3 at = offset + new Vector3(p.x * scale.x, p.y * scale.y, p.z * scale.z);
            Collect(child, at, new Vector3(scale.x * s.x, scale.y * s.y, scale.z * s.z), ref any, ref min, ref max);
        }
    }
}

public static class UICamera
{
    // The object under the pointer; the host sets it before sending OnDragEnd.
    public static GameObject hoveredObject;
}
