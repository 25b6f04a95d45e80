/*
 * Resizes a button's background sprite and re-anchors its label, and each time it is enabled fits
 * the background's collider one frame later.
 */
using UnityEngine;
using System.Collections;

public class ButtonResizer : MonoBehaviour
{
	public UISprite Background;
	public UILabel Label;
	public void SetSize(int w,int h)
	{
		Background.SetDimensions(w,h);
		Background.UpdateAnchors();
		Label.UpdateAnchors();
	}
	void OnEnable()
	{
		StartCoroutine(UpdateCollider());
	}
	IEnumerator UpdateCollider()
	{
		// Yielding 0 defers the collider resize by one frame.
		yield return 0;
		Background.ResizeCollider();
	}
	public void SetWidth(int w)
	{
		SetSize(w,Background.height);
	}
	public void SetHeight(int h)
	{
		SetSize(Background.width,h);
	}
}
