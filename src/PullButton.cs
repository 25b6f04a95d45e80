/*
 * Slides the top panel down and back with a position tween. Toggle sets the direction from show,
 * and OnTweenEnd flips show and swaps the button sprites between pull_up and pull_down.
 */
using UnityEngine;
using System.Collections;

public class PullButton : MonoBehaviour {
	public TweenPosition Tween;
	public UIButton PullBtn;
	public UITexture TopPanel;
	
	private Vector3 HidePosition;
	private Vector3 ShowPosition;
	
	private bool running = false;
	private bool show = false;
	
	// Use this for initialization
	void Start () {
		StartCoroutine(PostStart());
	}
	
	IEnumerator PostStart()
	{
		yield return 0;
		
		HidePosition = TopPanel.transform.localPosition;
		// Read one frame after Start. The shown position is one panel height lower; for example, y
		// 400 with height 120 gives y 280.
		ShowPosition = TopPanel.transform.localPosition - new Vector3(0, TopPanel.height, 0);
	}
	
	public void OnTweenEnd()
	{
		running = false;
		show = !show;
		if(show)
		{
			PullBtn.normalSprite = "pull_up";
			PullBtn.pressedSprite = "pull_up_pressed";
		} 
		else
		{
			PullBtn.normalSprite = "pull_down";
			PullBtn.pressedSprite = "pull_down_pressed";
		}
	}
	
	public void Toggle()
	{
		// Ignored while a tween is running or a piece is being dragged.
		if(running || PieceDragAndDrop.dragCount != 0)
			return;
		
		running = true;
		
		Tween.from = show ? ShowPosition : HidePosition;
		Tween.to = show ? HidePosition : ShowPosition;
		Tween.enabled = true;
		Tween.ResetToBeginning();
	}
}
