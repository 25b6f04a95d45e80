/*
 * Shows the latest unread message per sender, one row each. OnFriendMessage, registered with
 * NetworkService in Start, updates a sender's row or adds one; clicking a row removes it and opens
 * ChatDialog. RemoveChatPendingItem moves hidden rows to the end so visible rows stay ahead of
 * hidden ones, which the scan in OnFriendMessage relies on. LoadPendingMessageList rebuilds from
 * NetworkService.PendingMessage, with the newest lobby message first under "*".
 */
using UnityEngine;
using System.Collections.Generic;

public class PendingMessageList : MonoBehaviour {

	public GameObject PendingChatItemPrefab;
	public UIGrid PendingMsgGrid;
	public UIScrollView PendingMsgScrollView;
	public ChatDialog ChatDialog;

	private List<GameObject> createdItems = new List<GameObject>(20);

	void Start()
	{
		NetworkService.GetInstance ().OnFriendMessages.Add (OnFriendMessage);
	}

	private void OnFriendMessage(string uid, string msg)
	{
		//update if the exist
		int i = 0;
		// The scan stops at the first hidden row; i then points at the first free slot, which
		// AddPendingMessage fills.
		for (int count = createdItems.Count; i < count; i++)
		{
			if (createdItems[i].activeSelf)
			{
				PendingChatItem pt = createdItems[i].GetComponent<PendingChatItem>();
				if (pt.Username == uid)
				{
					// An existing row gets the newer text in place without moving.
					pt.SetMessage(msg);
					return;
				}

			}
			else
			{
				break;
			}
		}

		AddPendingMessage (i, uid, msg);

		PendingMsgGrid.Reposition ();
		PendingMsgScrollView.ResetPosition ();
	}

	public void ClearList()
	{
		foreach (GameObject go in createdItems)
		{
			go.SetActive(false);
		}
	}

	public void OpenChatDialog(string receiver)
	{
		if (!this.ChatDialog.gameObject.activeSelf)
		{
			this.ChatDialog.SenderUsername = NetworkService.GetInstance().Username;
			this.ChatDialog.SetTarget(receiver);
			this.ChatDialog.gameObject.SetActive(true);
			this.ChatDialog.LoadHistory();
		}
	}

	private void RemoveChatPendingItem(GameObject go)
	{
		go.SetActive(false);
		// Remove then Add moves the hidden row to the end of the pool.
		createdItems.Remove(go);
		createdItems.Add(go);
		PendingMsgGrid.Reposition ();
		PendingMsgScrollView.ResetPosition ();
	}

	private void AddPendingMessage(int i, string username, string message)
	{
		Debug.Log ("Add pending msg " + username + " " + message);
		GameObject go = null;

		if (createdItems.Count > i && !createdItems[i].activeSelf)
		{
			go = createdItems[i];
			go.SetActive(true);
		}
		else
		{
			go = NGUITools.AddChild(this.PendingMsgGrid.gameObject, PendingChatItemPrefab);
			createdItems.Add(go);
		}

		PendingChatItem pt = go.GetComponent<PendingChatItem>();
		pt.SetName(username);
		pt.SetMessage(message);
		// The row is removed only when the chat dialog isn't already open; OpenChatDialog likewise
		// does nothing while it is open.
		pt.SetOnclick(()=>{
			if (!this.ChatDialog.gameObject.activeSelf)
				RemoveChatPendingItem(go);
			this.OpenChatDialog(username);
		});
	}

	public void LoadPendingMessageList()
	{
		NetworkService service = NetworkService.GetInstance ();
		Dictionary<string, List<string>> data = service.PendingMessage;
		// All rows are hidden before the rebuild so slots can be reused.
		ClearList ();

		if (service.LobbyMessages.Count > 0)
		{
			Debug.Log("Add pending msg from admin");
			// The newest lobby message takes slot 0 under the name "*".
			AddPendingMessage(0, "*", service.LobbyMessages[service.LobbyMessages.Count - 1]);
		}
		int i = 1;
		foreach (string key in data.Keys)
		{
			List<string> messages = data[key];
			// Senders with no messages get no row; the others show their last message.
			if (messages.Count == 0)
				continue;

			string msg = messages[messages.Count - 1];
			AddPendingMessage(i++, key, msg);
		}
		
		PendingMsgGrid.Reposition ();
		PendingMsgScrollView.ResetPosition ();
	}
}
