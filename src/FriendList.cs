/*
 * Builds the list of online friends. GetOnlineFriend either asks the service at once for the
 * online status of the cached friends, or starts the cache loading and lets Update poll each frame
 * until it appears. The result callback then fills the grid with FriendItem rows, reusing rows
 * hidden by ClearFriendList and creating new ones only when needed. An incoming friend message
 * opens the chat dialog while the list is visible.
 */
using UnityEngine;
using System.Collections.Generic;
using PlayFab.ClientModels;
using SimpleJSON;

public class FriendList : MonoBehaviour {
	public GameObject FriendItemPrefab;
	public UIGrid FriendsGrid;
	public UIScrollView FriendsScrollView;
	/// <summary>
	/// Set while a request or poll is pending and cleared only in GetOnlineFriendCallback, so
	/// further calls to GetOnlineFriend are ignored until then.
	/// </summary>
	bool busy = false;
	
	public BusyDialog BusyDialog;
	public ChatDialog ChatDialog;
	public InfomationDialog InfoDialog;
	/// <summary>
	/// Holds every row ever created. Rows are hidden rather than destroyed, so this list only
	/// grows, up to the largest list shown.
	/// </summary>
	List<GameObject> createdItems = new List<GameObject>(20);
	
	// Use this for initialization
	void Start () {
		NetworkService.GetInstance().OnFriendMessages.Add(OnFriendMessage);
	}
	
	void OnFriendMessage(string uid, string msg)
	{
		if(gameObject.activeInHierarchy)
		{
			OpenChatDialog(uid);
		}
	}
	
	public void ClearFriendList()
	{
		foreach (GameObject item in createdItems)
		{
			item.SetActive(false);
		}
	}
	
	public void GetOnlineFriend()
	{
		if(busy)
			return;
		
		ClearFriendList();
		NetworkService service = NetworkService.GetInstance();
		List<FriendInfo> friends = service.GetFriendCache();
		if(friends != null)
		{
			busy = true;
			BusyDialog.Show(30f);
			service.GetFriendListOnline(friends, GetOnlineFriendCallback);
		} 
		else
		{
			service.InitFriendsCache();
			busy = true;
			BusyDialog.Show(30f);
			polling = true;
		}
	}
	
	/// <summary>
	/// True from a cache miss in GetOnlineFriend until Update sees the cache filled and sends the
	/// online request once.
	/// </summary>
	bool polling = false;
	
	void Update()
	{
		if(polling)
		{
			NetworkService service = NetworkService.GetInstance();
			List<FriendInfo> friends = service.GetFriendCache();
			if(friends != null)
			{
				polling = false;
				busy = true;
				BusyDialog.Show(30f);
				service.GetFriendListOnline(friends, GetOnlineFriendCallback);
			}
		}
	}
	
	public void OpenChatDialog(string receiver)
	{
		if(!ChatDialog.gameObject.activeSelf)
		{
			ChatDialog.SenderUsername = NetworkService.GetInstance().Username;
			ChatDialog.SetTarget(receiver);
			ChatDialog.gameObject.SetActive(true);
			ChatDialog.LoadHistory();
		}
	}
	
	public void SendFightInvitation(string receiver)
	{
		NetworkService.GetInstance().SendMatchInvitation(receiver, (err, code)=>
		{
			if(err)
			{
				// Error code 512 picks the matchInviteOffline text, 510 picks matchInvitePlaying,
				// and any other code picks matchInviteFail.
				string mes = code == 512 ? "matchInviteOffline" : code == 510 ? "matchInvitePlaying" : "matchInviteFail";
				// Hide comes first because InfomationDialog ignores SetTitle and SetContent while
				// it is showing.
				InfoDialog.Hide();
				InfoDialog.SetTitle(Localization.Get("info"));
				InfoDialog.SetContent(Localization.Get(mes));
				InfoDialog.Show();
				
			}
			else 
			{
				InfoDialog.Hide();
				InfoDialog.SetTitle(Localization.Get("info"));
				InfoDialog.SetContent(Localization.Get("matchInviteSuccess"));
				InfoDialog.Show();
			}
		});
	}
	
	void GetOnlineFriendCallback(bool error, string message, JSONArray result)
	{
		busy = false;
		
		int pos = 0;
		ClearFriendList();
		
		foreach (JSONNode item in result) 
		{
			
			string username = (string)item["username"];
			int avatarId = 0;
			int.TryParse((string)item["avatarId"], out avatarId);
			
			GameObject child = null;
			// ClearFriendList deactivated every row, so rows are reused in order. For example,
			// with 3 existing rows and 5 results, rows 0 to 2 are reused and two new rows are
			// added.
			if(createdItems.Count > pos && !createdItems[pos].activeSelf)
			{
				child = createdItems[pos];
				child.SetActive(true);
			} 
			else
			{
				child = NGUITools.AddChild(FriendsGrid.gameObject, FriendItemPrefab);
				createdItems.Add(child);
			}
			
			FriendItem fi = child.GetComponent<FriendItem>();
			fi.SetName(username);
			fi.SetAvatar(avatarId);
			fi.SetPosition(++pos);
			// username and fi are declared inside the loop, so each row's handlers capture that
			// row's own friend.
			fi.SetOnline(item["online"].AsInt != 0, ()=>
			             {
							Debug.Log("Open chat for " + username);
				           OpenChatDialog(username);
		                 }, ()=>
				             {
				                 SendFightInvitation(username); //start match
								 fi.HideFight();
				             });
		}
		
		FriendsGrid.Reposition();
		FriendsScrollView.ResetPosition();
		
		BusyDialog.Hide();
	}
}
