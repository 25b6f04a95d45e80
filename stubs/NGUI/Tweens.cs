// Replacement for NGUI: position, rotation and scale tweens. While enabled they advance on
// Time.deltaTime from `from` to `to` over `duration` seconds; at the end they set `to`, disable
// themselves, then execute onFinished.
using System.Collections.Generic;
using UnityEngine;

public abstract class UITweener : MonoBehaviour
{
    public Vector3 from;
    public Vector3 to;
    public float duration = 1f;
    public List<EventDelegate> onFinished = new List<EventDelegate>();
    private float factor;

    public void SetOnFinished(EventDelegate.Callback del)
    {
        EventDelegate.Set(onFinished, del);
    }

    public void ResetToBeginning()
    {
        factor = 0f;
        Apply(from);
    }

    void Update()
    {
        factor = duration > 0f ? factor + Time.deltaTime / duration : 1f;
        if (factor < 1f)
        {
            Apply(Vector3.Lerp(from, to, factor));
            return;
        }
        factor = 1f;
        Apply(to);
        enabled = false;
        EventDelegate.Execute(onFinished);
    }

    protected abstract void Apply(Vector3 value);
}

public class TweenPosition : UITweener
{
    protected override void Apply(Vector3 value)
    {
        transform.localPosition = value;
    }

    // Gets or adds the tween on go and restarts it from the current local position to pos
    // (local: the stand-in has no world space). A duration of 0 or less moves at once, without
    // onFinished.
    public static TweenPosition Begin(GameObject go, float duration, Vector3 pos, bool worldSpace)
    {
        TweenPosition tween = go.GetComponent<TweenPosition>();
        if (tween == null)
        {
            tween = go.AddComponent<TweenPosition>();
        }
        tween.from = go.transform.localPosition;
        tween.to = pos;
        tween.duration = duration;
        tween.ResetToBeginning();
        if (duration <= 0f)
        {
            tween.Apply(pos);
            tween.enabled = false;
        }
        else
        {
            tween.enabled = true;
        }
        return tween;
    }
}

// from and to are Euler angles in degrees.
public class TweenRotation : UITweener
{
    protected override void Apply(Vector3 value)
    {
        transform.localRotation = Quaternion.Euler(value.x, value.y, value.z);
    }
}

public class TweenScale : UITweener
{
    public TweenScale()
    {
        from = Vector3.one;
        to = Vector3.one;
    }

    protected override void Apply(Vector3 value)
    {
        transform.localScale = value;
    }
}
