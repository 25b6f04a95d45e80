// Replacement for NGUI: buttons, toggles, inputs and the layout containers (grid, table, scroll
// view, scroll bar), driven by the OnClick message the host sends.
using System.Collections.Generic;
using UnityEngine;

public class UIButton : MonoBehaviour
{
    public List<EventDelegate> onClick = new List<EventDelegate>();
    public bool isEnabled = true;
    public string normalSprite;
    public string pressedSprite;

    void OnClick()
    {
        if (isEnabled)
        {
            EventDelegate.Execute(onClick);
        }
    }
}

// Toggles of one non-zero group (in the whole scene, shown or not) turn the others off; onChange
// runs whenever a value changes, the others' before this one's.
public class UIToggle : MonoBehaviour
{
    public int group;
    public List<EventDelegate> onChange = new List<EventDelegate>();
    [SerializeField] private bool mValue;

    public bool value
    {
        get { return mValue; }
        set { Set(value); }
    }

    public void Set(bool state)
    {
        if (mValue == state)
        {
            return;
        }
        if (state && group != 0)
        {
            foreach (UIToggle other in Host.SceneBehaviours<UIToggle>())
            {
                if (other != this && other.group == group)
                {
                    other.Set(false);
                }
            }
        }
        mValue = state;
        EventDelegate.Execute(onChange);
    }

    // A grouped toggle that is on stays on.
    void OnClick()
    {
        if (group == 0 || !mValue)
        {
            Set(!mValue);
        }
    }
}

public class UIInput : MonoBehaviour
{
    public string value = string.Empty;
}

// Active children in order, left to right cellWidth apart, starting a new line cellHeight lower
// after maxPerLine of them (0: one line).
public class UIGrid : MonoBehaviour
{
    public float cellWidth = 200f;
    public float cellHeight = 200f;
    public int maxPerLine;

    public void Reposition()
    {
        int i = 0;
        foreach (Transform child in transform)
        {
            if (!child.gameObject.activeSelf || child.gameObject.dying)
            {
                continue;
            }
            int x = maxPerLine > 0 ? i % maxPerLine : i;
            int y = maxPerLine > 0 ? i / maxPerLine : 0;
            child.localPosition = new Vector3(x * cellWidth, -y * cellHeight, 0f);
            i++;
        }
    }
}

// Active children stacked downwards, each one's top under the previous one's bottom.
public class UITable : MonoBehaviour
{
    public void Reposition()
    {
        float top = 0f;
        foreach (Transform child in transform)
        {
            if (!child.gameObject.activeSelf || child.gameObject.dying)
            {
                continue;
            }
            Bounds b = NGUIMath.CalculateRelativeWidgetBounds(child);
            child.localPosition = new Vector3(0f, top - (b.center.y + b.size.y / 2f), 0f);
            top -= b.size.y;
        }
    }
}

public class UIScrollView : MonoBehaviour
{
    public void ResetPosition()
    {
    }
}

public class UIScrollBar : MonoBehaviour
{
    public float value;
}
