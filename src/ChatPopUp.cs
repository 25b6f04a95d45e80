/*
 * Shows short chat bubbles beside the two avatars and handles friend requests through the network
 * service singleton and PlayFab. Start registers the message, request and answer handlers. A
 * message from the current opponent appears in the right bubble while the chat dialog is closed.
 * Each bubble has a seconds counter that every new message refreshes and one hide coroutine per
 * side counts down. The destroyed flag set in OnDestroy stops the later PlayFab callback from
 * using the dialogs.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class ChatPopUp : MonoBehaviour 
{
	public UILabel LeftChatPopUp;
	public UILabel RightChatPopUp;
	public UISprite AvatarLeft;
	public UISprite AvatarRight;

	public ChatDialog ChatDialog;
	public InfomationDialog InfoDialog;

	public GameOnlineControl OnlineControl;

	/// <summary>
	/// Seconds a bubble stays up after its latest message.
	/// </summary>
	private int maxTime = 3;
	private int leftShowTime;
	private int rightShowTime;

	private bool destroyed;

	// Use this for initialization
	void Start () 
	{
		NetworkService networkService = NetworkService.GetInstance();
		// Message handlers are appended to a list, while each request handler below is assigned
		// and replaces any earlier one.
		networkService.OnFriendMessages.Add(OnFriendMessage);
		networkService.OnFriendRequest = OnFriendRequest;
		networkService.OnFriendRequestAnswer = OnFriendRequestAnswer;
	}

	void OnFriendRequest(string username)
	{
		InfoDialog.Hide();
		InfoDialog.SetTitle(Localization.Get("info"));
		InfoDialog.SetContent(string.Format(Localization.Get("friendRequest"), username));
		// Ok sends an acceptance and adds the PlayFab friend only if the answer reports no error;
		// cancel sends a refusal with no callback.
		InfoDialog.AddButton("Ok", delegate
		                       {
			NetworkService.GetInstance().FriendRequestAnswer(username, true, delegate(bool error, string msg)
			{
				if (!error)
				{
					AddPlayfabFriend(username);
				}
			});
			InfoDialog.Hide();
		}, false);
		InfoDialog.AddButton(Localization.Get("cancel"), delegate
		                       {
			NetworkService networkService = NetworkService.GetInstance();
			networkService.FriendRequestAnswer(username, false, null);
			InfoDialog.Hide();
		}, false);
		InfoDialog.Show();
	}

	void OnFriendRequestAnswer(string username, bool accept)
	{
		InfoDialog.Hide();
		InfoDialog.SetTitle(Localization.Get("info"));
		InfoDialog.SetContent(Localization.Get(accept ? "friendRequestAccept" : "friendRequestRefuse"));
		InfoDialog.Show();
		if (accept)
		{
			AddPlayfabFriend(username);
		}
	}

	void OnFriendMessage(string uid, string msg)
	{
		if (uid == NetworkService.GetInstance().oppName && !ChatDialog.gameObject.activeSelf)
		{
			ShowRightChat(msg);
		}
	}

	IEnumerator PostStart()
	{
		yield return new WaitForSeconds(2);
		ShowLeftChat("danh di may, tao doi lau vai roi");
		ShowRightChat("tao dang nghi, chiu kho doi di");
		yield return new WaitForSeconds(4);
		ShowLeftChat("danh nhanh len khong tao quit ne");
		ShowRightChat("may thich thi cu quit di");
		yield return new WaitForSeconds(2);
		ShowLeftChat("ok tao cho");
		ShowRightChat("the con duoc");
	}

	void AddPlayfabFriend(string username)
	{
		PlayFab.PlayFabClientAPI.AddFriend(new PlayFab.ClientModels.AddFriendRequest { FriendUsername = username }, AddFriendCallback, null);
	}

	void OnDestroy()
	{
		destroyed = true;
	}

	/// <summary>
	/// On success the friends cache is refreshed, the entry named by the opponent is tagged with
	/// the opponent's avatar id, and the friend buttons are hidden for good.
	/// </summary>
	void AddFriendCallback(PlayFab.ClientModels.AddFriendResult result)
	{
		if (destroyed)
		{
			return;
		}
		if (result.Created)
		{
			NetworkService.GetInstance().RefreshFriendsCache();

			List<string> tags = new List<string>();
			tags.Add("" + Setting.CurrentOppAvatarId);
			PlayFab.PlayFabClientAPI.SetFriendTags(new PlayFab.ClientModels.SetFriendTagsRequest { FriendPlayFabId = NetworkService.GetInstance().oppName, Tags = tags }, null, null);
			
			OnlineControl.HideFriendBtnForever();
		}
		else
		{
			InfoDialog.Hide();
			InfoDialog.SetTitle(Localization.Get(result.Created ? "info" : "error"));
			InfoDialog.SetContent(Localization.Get("friendAddFail"));
			InfoDialog.Show();
		}
	}

	#region public methods
	public void OpenChatDialog()
	{
		if (PieceDragAndDrop.dragCount == 0 && !ChatDialog.gameObject.activeSelf)
		{
			NetworkService networkService = NetworkService.GetInstance();
			ChatDialog.SenderUsername = networkService.Username;
			ChatDialog.SetTarget(networkService.oppName);
			ChatDialog.gameObject.SetActive(true);
			ChatDialog.LoadHistory();
		}
	}

	public void AddFriend(string target)
	{
		// Ignored while a piece is being dragged; the result dialog times out after 5 seconds.
		if (PieceDragAndDrop.dragCount == 0)
		{
			if (target == NetworkService.GetInstance().Username)
			{
				target = null;
			}
			NetworkService.GetInstance().FriendRequest(target, delegate(bool error, string msg)
			{
				InfoDialog.Hide();
				InfoDialog.SetTitle(Localization.Get(error ? "error" : "info"));
				InfoDialog.SetContent(Localization.Get(error ? "friendRequestSendFail" : "friendRequestSendSuccess"));
				InfoDialog.SetTimeOut(5, null);
				InfoDialog.Show();
			});
		}
	}

	/// <summary>
	/// A hide coroutine starts only when the counter has run out, so at most one runs per side, and
	/// later messages just reset the counter. Example: a message at 0 s hides at 3 s, but a second
	/// message at 1.5 s puts the counter back to 3, so the ticks at 2, 3 and 4 s hide the bubble at
	/// 4 s.
	/// </summary>
	public void ShowLeftChat(string message)
	{
		LeftChatPopUp.gameObject.SetActive(true);
		if (leftShowTime <= 0)
		{
			StartCoroutine(HideLeftChat());
		}
		leftShowTime = maxTime;
		LeftChatPopUp.text = message;
		LeftChatPopUp.transform.localPosition = AvatarLeft.transform.localPosition + new Vector3(80, 0, 0);
	}

	public void ShowRightChat(string message)
	{
		RightChatPopUp.gameObject.SetActive(true);
		if (rightShowTime <= 0)
		{
			StartCoroutine(HideRightChat());
		}
		rightShowTime = maxTime;
		RightChatPopUp.text = message;
		RightChatPopUp.transform.localPosition = AvatarRight.transform.localPosition + new Vector3(-80, 0, 0);
	}
	#endregion

	#region Private methods
	/// <summary>
	/// Ticks once a second, so a bubble stays up for more than two and at most three seconds after
	/// its last message.
	/// </summary>
	private IEnumerator HideLeftChat()
	{
		while (true)
		{
			yield return new WaitForSeconds(1);
			leftShowTime--;
			if (leftShowTime <= 0)
			{
				LeftChatPopUp.gameObject.SetActive(false);
				break;
			}
		}
	}

	private IEnumerator HideRightChat()
	{
		while (true)
		{
			yield return new WaitForSeconds(1);
			rightShowTime--;
			if (rightShowTime <= 0)
			{
				RightChatPopUp.gameObject.SetActive(false);
				break;
			}
		}
	}
	#endregion
}
