// Replacement for NGUI: widgets keep their size, depth, colour, sprite, text and texture; nothing
// is drawn and anchors do not move anything.
using UnityEngine;

public class UIWidget : MonoBehaviour
{
    public int width = 100;
    public int height = 100;
    public int depth;
    public Color color = Color.white;

    public float alpha
    {
        get { return color.a; }
        set { color.a = value; }
    }

    public void SetDimensions(int w, int h)
    {
        width = w;
        height = h;
    }

    public void UpdateAnchors()
    {
    }

    // Fits a BoxCollider on the same object to the widget's size.
    public void ResizeCollider()
    {
        BoxCollider box = GetComponent<BoxCollider>();
        if (box != null)
        {
            box.center = Vector3.zero;
            box.size = new Vector3(width, height, 0f);
        }
    }
}

public class UISprite : UIWidget
{
    public string spriteName;
    public UIAtlas atlas;
    public float fillAmount = 1f;
}

public class UILabel : UIWidget
{
    public string text = string.Empty;
}

public class UITexture : UIWidget
{
    public Texture mainTexture;
}

public class UIAtlas : UnityEngine.Object
{
}

// The view size is the panel's width and height (the screen unless the host sets them).
public class UIPanel : MonoBehaviour
{
    public float width = Screen.width;
    public float height = Screen.height;

    public Vector2 GetViewSize()
    {
        return new Vector2(width, height);
    }

    public void UpdateAnchors()
    {
    }
}
