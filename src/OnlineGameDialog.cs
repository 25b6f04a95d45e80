/*
 * Drives the online-game dialog: it creates a private room and shows its id, invites Facebook
 * friends with that id, joins a room by id, and starts or cancels matchmaking. Each network action
 * first shows BusyDialog and hides it in the NetworkService callback, and failures appear in
 * InfoDialog as localized text. InfoDialog is hidden before each new title and content are set.
 * ToggleActive enters the lobby when the dialog opens outside it, and a failed lobby entry closes
 * the dialog and toggles Login. Matchmaking is one toggle keyed on NetworkService.FindingOpponent,
 * with `canceling` keeping cancel requests from overlapping.
 */
using UnityEngine;
using System.Collections.Generic;
using Facebook.MiniJSON;
using PlayFab;
using PlayFab.ClientModels;

public class OnlineGameDialog : MonoBehaviour
{
	public UILabel RoomIdLb;
	public FindOppBusyDialog FindOppDialog;
	public BusyDialog BusyDialog;
	public InfomationDialog InfoDialog;
	public Login Login;
	private bool canceling;

	public void CreateRoomId()
	{
		BusyDialog.Show(60f);
		NetworkService.GetInstance().CreateRoom((err, msg, rid)=>{
			if (err)
			{
				InfoDialog.Hide();
				InfoDialog.SetTitle(Localization.Get("error"));
				InfoDialog.SetContent(Localization.Get("createRoomError"));
				InfoDialog.Show();
			}
			else
			{
				// The room id is shown in lower case here, while the invite text uses the same id
				// in upper case.
				RoomIdLb.text = rid.ToLower();
			}
			BusyDialog.Hide();
		});
	}

	/// <summary>
	/// When not logged in, this starts a Facebook login whose callback calls this method again, so
	/// the room is created and the request sent on that second pass. BusyDialog stays up during
	/// login and is hidden either by the room callback or by a failed login.
	/// </summary>
	public void InviteFBFriends()
	{
		OnlineControl.InitFB();
		BusyDialog.Show(60f);
		if (FB.IsLoggedIn)
		{
			NetworkService.GetInstance().CreateRoom((err, msg, rid)=>{
				if (err)
				{
					InfoDialog.Hide();
					InfoDialog.SetTitle(Localization.Get("error"));
					InfoDialog.SetContent(Localization.Get("createRoomError"));
					InfoDialog.Show();
				}
				else
				{
					RoomIdLb.text = rid.ToLower();
					string content = string.Format(Localization.Get("fbInvite"), rid.ToUpper());
					FB.AppRequest(content, data : string.Empty, title : Localization.Get ("fbInviteTitle"), callback : appRequestCallback);
				}
				BusyDialog.Hide();
			});
		}
		else
		{
			var perms = new List<string>(){"public_profile", "email", "user_friends"};
			FB.Login("email,publish_actions", LoginCallback);
		}
	}

	/// <summary>
	/// On success it links the Facebook token to the PlayFab account with empty handlers, then
	/// re-enters InviteFBFriends, which now takes the logged-in path.
	/// </summary>
	private void LoginCallback(FBResult result)
	{
		if (FB.IsLoggedIn)
		{
			var request = new LinkFacebookAccountRequest();
			request.AccessToken = FB.AccessToken;
			PlayFabClientAPI.LinkFacebookAccount(request, null, 
				(err)=>{
				});
			InviteFBFriends();
		}
		else
		{
			BusyDialog.Hide();
		}
	}

	private void appRequestCallback (FBResult result)
	{
		if (result != null)
		{
			var responseObject = Json.Deserialize(result.Text) as Dictionary<string, object>;
			object obj = 0;
			// A cancelled or unreadable response shows nothing; an info dialog appears only when the
			// response carries a request entry.
			if (responseObject == null || responseObject.TryGetValue ("cancelled", out obj))
			{
				return;
			}
			else if (responseObject.TryGetValue ("request", out obj))
			{
				InfoDialog.Hide();
				InfoDialog.SetTitle(Localization.Get("info"));
				InfoDialog.SetContent(Localization.Get("fbSent"));
				InfoDialog.Show();
			}
		}
	}

	/// <summary>
	/// Maps the failure code to a message: 404 gives joinRoomNotExist, 405 gives joinRoomOwner, and
	/// any other code gives joinRoomError. Success shows nothing here, but BusyDialog is hidden in
	/// both cases.
	/// </summary>
	public void JoinRoom(string roomId)
	{
		BusyDialog.Show(60f);
		NetworkService.GetInstance().JoinRoom(roomId, (err, code)=>{
			if (err)
			{
				string error;
				if (code == 404)
				{
					error = Localization.Get("joinRoomNotExist");
				}
				else if (code == 405)
				{
					error = Localization.Get("joinRoomOwner");
				}
				else
				{
					error = Localization.Get("joinRoomError");
				}
				InfoDialog.Hide();
				InfoDialog.SetTitle(Localization.Get("error"));
				InfoDialog.SetContent(error);
				InfoDialog.Show();
			}
			BusyDialog.Hide();
		});
	}

	/// <summary>
	/// One button serves both actions: it cancels while a search is running and starts a search
	/// otherwise.
	/// </summary>
	public void DoFindOpponent()
	{
		var network = NetworkService.GetInstance();
		if (network.FindingOpponent)
		{
			CancelFindOpponent();
		} 
		else
		{
			FindOpponent();
		}
	}

	private void JoinLobby()
	{
		BusyDialog.Show(30f);
		var network = NetworkService.GetInstance();
		network.EnterLobby((err, msg)=>{
			if (err)
			{
				InfoDialog.Hide();
				InfoDialog.SetTitle(Localization.Get("error"));
				InfoDialog.SetContent(Localization.Get("joinLobbyError"));
				// Ok closes the message, toggles this dialog shut (it was open when the lobby
				// entry began) and toggles the Login view.
				InfoDialog.AddButton("Ok", ()=>{
					InfoDialog.Hide();
					ToggleActive();
					Login.ToggleActive();
				}, false);
				InfoDialog.Show();
			}
			BusyDialog.Hide();
		});
	}

	/// <summary>
	/// The find-opponent dialog runs with a 60 value, and its timeout sends the same cancel as the
	/// button. A request failure shows the connectConnectorFail error.
	/// </summary>
	private void FindOpponent()
	{
		FindOppDialog.Show(60f);
		FindOppDialog.OnTimeOut = ()=>{
			CancelFindOpponent();
		};
		NetworkService.GetInstance().FindOpponent((err, msg)=>{
			if (err)
			{
				ShowInfoDialog( "connectConnectorFail", true);
			}
		});
	}

	/// <summary>
	/// Repeated taps, Escape and the timeout can all call this; the flag lets only one cancel
	/// request be in flight and is cleared in the callback whether or not it failed.
	/// </summary>
	public void CancelFindOpponent()
	{
		if (canceling)
		{
			return;
		}
		canceling = true;
		NetworkService.GetInstance().CancelFindOpponent((err, msg)=>{
			FindOppDialog.Hide();
			canceling = false;
		});
	}

	/// <summary>
	/// Notifications are dropped while this dialog is inactive, but errors are always shown; either
	/// way BusyDialog is hidden.
	/// </summary>
	private void ShowInfoDialog(string key, bool error)
	{
		if (!error && !gameObject.activeSelf)
		{
			return;
		}
		InfoDialog.Hide();
		InfoDialog.SetTitle(Localization.Get(error? "error" : "notification"));
		InfoDialog.SetContent(Localization.Get(key));
		InfoDialog.Show();
		BusyDialog.Hide();
	}

	/// <summary>
	/// After the flip, the lobby is entered only if the dialog is now open and NetworkService is
	/// not already in the lobby.
	/// </summary>
	public void ToggleActive()
	{
		gameObject.SetActive(!gameObject.activeSelf);
		if (gameObject.activeSelf && !NetworkService.GetInstance().InLobby)
		{
			JoinLobby();
		}
	}

	void Update()
	{
		// Escape cancels matchmaking only while a search is running and this dialog is open, and
		// is ignored otherwise.
		if (gameObject.activeSelf && Input.GetKeyDown(KeyCode.Escape))
		{
			if (NetworkService.GetInstance().FindingOpponent)
			{
				CancelFindOpponent();
			}
		}
	}
}
