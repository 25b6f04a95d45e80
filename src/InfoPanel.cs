/*
 * Shows queued toast messages one at a time. Show queues a message and starts the Toast coroutine
 * if it is idle. Toast steps each message through fade-in, hold and fade-out by setting state, and
 * Update turns state into background alpha. When the queue is empty, the panel deactivates itself.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class InfoPanel : MonoBehaviour {
	
	private List<InfoMessage> InfoMessages = new List<InfoMessage>();
	public UILabel Title;
	public UILabel Message;
	public UISprite Bg;
	float count;
	
	private float FadeInTime = 0.5f;
	private float ShowTime = 2.0f;
	private float FadeOutTime = 0.5f;
	
	/// <summary>
	/// 1 fades in, 2 fades out and 0 holds. For example, 0.25 s into a 0.5 s fade-in gives alpha
	/// 0.5.
	/// </summary>
	int state = 0;
	
	bool running = false;
	bool forceEnd = false;
	
	InfoMessage currentMessage = new InfoMessage();
	
	public void Show(string title, string message, System.Action onclick)
	{
		// The panel is activated first because Unity cannot start a coroutine on an inactive
		// object.
		gameObject.SetActive(true);
		InfoMessage im = new InfoMessage(title, message);
		im.Onclick = onclick;
		InfoMessages.Add(im);
		forceEnd = false;
		
		if(!running)
		{
			StartCoroutine(Toast());
		}
	}
	
	public void ForceHide()
	{
		InfoMessages.Clear();
		// Clearing the queue and setting forceEnd makes Toast skip the waits still ahead for the
		// current message, so the panel closes soon.
		forceEnd = true;
	}
	
	IEnumerator Toast()
	{
		running = true;
		while(InfoMessages.Count > 0)
		{
			InfoMessage im = InfoMessages[0];
			currentMessage = im;
			InfoMessages.RemoveAt(0);
			Title.text = im.Title;
			Message.text = im.Message;
			state = 1;
			Bg.alpha = 0f;
			count = 0f;
			if(!forceEnd)
				yield return new WaitForSeconds(FadeInTime);
			
			state = 0;
			Bg.alpha = 1f;
			count = 0f;
			if(!forceEnd)
				yield return new WaitForSeconds(ShowTime);
			
			state = 2;
			Bg.alpha = 1f;
			count = 0f;
			if(!forceEnd)
				yield return new WaitForSeconds(FadeOutTime);
			
			Bg.alpha = 0f;
			
			// Reset between messages, so a click after the fade-out runs no callback.
			currentMessage = new InfoMessage();
		}
		running = false;
		this.gameObject.SetActive(false);
	}
	
	void OnClick()
	{
		if(currentMessage.Onclick != null)
		{
			currentMessage.Onclick.Invoke();
			// Cleared so each message's callback runs at most once, however often the panel is
			// clicked.
			currentMessage.Onclick = null;
		}
	}
	
	void Update()
	{
		switch(state)
		{
		case 1:
			count += Time.deltaTime;
			Bg.alpha = count/FadeInTime;
			break;
		case 2:
			count += Time.deltaTime;
			Bg.alpha = 1f - count/FadeOutTime;
			break;
		}
	}
}

struct InfoMessage
{
	public string Title;
	public string Message;
	public System.Action Onclick;
	
	public InfoMessage(string title, string message)
	{
		Title = title;
		Message = message;
		Onclick = null;
	}
}
