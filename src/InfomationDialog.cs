/*
 * A modal dialog with a title, content and up to three buttons taken from inactive children of a
 * grid. Callers set it up while it is hidden with AddButton, SetTitle, SetContent and SetTimeOut,
 * then call Show. HideExe deactivates the dialog, returns the buttons to the grid and may run a
 * stored hide callback.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class InfomationDialog : MonoBehaviour {
	private const int MAX_NUMBER_OF_BUTTONS = 3;
	public UIGrid ButtonsGrid;
	public GameObject DialogButtonPrototype;
	
	public UILabel Title;
	public UILabel Content;
	
	float timeOut = -1f;
	System.Action timeOutAction;
	
	EventDelegate.Callback onHide;
	
	[HideInInspector]
	public List<DialogButton> DialogButtons = new List<DialogButton>(MAX_NUMBER_OF_BUTTONS);
	
	public UIButton AddButton(string title, EventDelegate.Callback onClick = null, bool executeOnHide = false)
	{
		// Buttons can only be added while the dialog is hidden and has fewer than three. The first
		// inactive grid child becomes the new button.
		if(!gameObject.activeInHierarchy && DialogButtons.Count < MAX_NUMBER_OF_BUTTONS)
		{
			foreach(Transform t in ButtonsGrid.gameObject.transform)
			{
				if(!t.gameObject.activeSelf)
				{
					DialogButton btn = t.GetComponent<DialogButton>();
					t.gameObject.SetActive(true);
					
					btn.label.text = title;
					if(onClick != null)
					{
						EventDelegate.Set(btn.button.onClick, onClick);
					}
					
					DialogButtons.Add(btn);
					
					// Cells widen from 200 to 300 once a third button is added.
					ButtonsGrid.cellWidth = DialogButtons.Count > 2 ? 300 : 200;
					
					return btn.button;
				}
			}
		} 
		
		if(executeOnHide)
		{
			onHide = onClick;
		}

		return null;
	}
	
	IEnumerator RearrangeButtons()
	{
		// Waits one frame so Reposition runs after the dialog and its buttons have been activated.
		yield return 0;
		ButtonsGrid.Reposition();
	}
	
	public bool IsShowing()
	{
		return gameObject.activeInHierarchy;
	}
	
	public void SetTitle(string title)
	{
		// Like SetContent, this is ignored while the dialog is showing, so callers Hide first to
		// change it.
		if(!gameObject.activeInHierarchy)
		{
			Title.text = title;
		}
	}
	
	public void SetContent(string content)
	{
		if(!gameObject.activeInHierarchy)
		{
			Content.text = content;
		}
	}
	
	public void SetTimeOut(float time, System.Action callback = null)
	{
		// A zero or negative time leaves any earlier timeout unchanged.
		if(time > 0)
		{
			timeOut = time;
			timeOutAction = callback;
		}
	}
	
	IEnumerator OnTimeOut()
	{
		yield return new WaitForSeconds(timeOut);
		if(timeOutAction != null)
		{
			// Set to zero before Hide so HideExe does not try to stop this coroutine. Hide also
			// runs any stored hide callback.
			timeOut = 0;
			timeOutAction();
			timeOutAction = null;
			Hide();
		}
	}
	
	public void Show()
	{
		if(!gameObject.activeInHierarchy)
		{
			if(DialogButtons.Count == 0)
			{
				// A dialog shown with no buttons gets a single Ok button that hides it.
				AddButton("Ok", Hide);
			}
			gameObject.SetActive(true);
			StartCoroutine(RearrangeButtons());
			if(timeOut > 0)
			{
				// Started by name because StopCoroutine("OnTimeOut") in HideExe can only stop
				// coroutines started that way.
				StartCoroutine("OnTimeOut");
			}
		}
	}
	
	public void Hide()
	{
		HideExe(true);
	}
	
	public void HideExe(bool executeOnHide = false)
	{
		if(gameObject.activeInHierarchy)
		{
			if(timeOut > 0)
			{
				StopCoroutine("OnTimeOut");
				timeOut = 0;
				timeOutAction = null;
			}
			
			gameObject.SetActive(false);
			
			EventDelegate.Callback hideAction = executeOnHide ? onHide : null;
			onHide = null;
			
			// Buttons go back to the grid as inactive with their handlers removed, so they can be
			// reused; the callback runs after that, so it may set up and show the dialog again.
			for(int i = 0; i < DialogButtons.Count; i++)
			{
				DialogButtons[i].gameObject.SetActive(false);
				DialogButtons[i].button.onClick.Clear();
			}
			DialogButtons.Clear();
			
			if(hideAction != null)
			{
				hideAction.Invoke();
			}
		}
	}
}
