/*
 * Switches the game screen's buttons, avatars and panels between online play, viewing, and offline
 * or challenge play, and shares a board screenshot to Facebook. The online flag guards SetOnline
 * and SetOffline, so a repeated call does nothing. Sharing runs TakeAndShareScreenShot, an
 * optional login whose callback calls it again, the capture coroutine and the upload callback;
 * sharingPicture blocks a second share until the upload answers. TestShowFriendBtn keeps the
 * friend buttons in line with the PlayFab friends cache.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class GameOnlineControl : MonoBehaviour 
{
	public UILabel NewGameBtn;
	public GameObject UndoBtn;
	public GameObject RedoBtn;
	public GameObject ClaimWinBtn;
	public GameObject ClaimDrawBtn;
	public GameObject ClaimLoseBtn;
	public UIGrid TopGrid;
	public MenuButton OnlineMenu;
	public GameObject OnlineStuffLeft;
	public GameObject OnlineStuffRight;
	public GameObject FriendBtnLeft;
	public GameObject FriendBtnRight;
	public GameObject ChatBtnLeft;
	public GameObject ChatBtnRight;

	public GameObject ChallengePanelInfo;
	public GameObject ShareFb;
	public UILabel ChallengeInfoLb;

	public BusyDialog BusyDialog;
	public InfomationDialog InfoDialog;

	/// <summary>
	/// Starts true so the SetOffline call in Awake applies the offline layout.
	/// </summary>
	private bool online = true;
	private bool leftFriended;
	private bool rightFriended;

	public AvatarLoader leftAvatar;
	public AvatarLoader rightAvatar;

	public GameObject FbShareBtn;

	/// <summary>
	/// Set to -1 when SetNumberOfTurnToWin gets a negative count.
	/// </summary>
	private int challengeMoveLeft;

	private bool sharingPicture;

	void Awake()
	{
		SetOffline();
	}

	// Use this for initialization
	void Start () 
	{
		// The share button appears only after more than 12 hours have passed since
		// OnlineControl.publishDate.
		if ((System.DateTime.Now - OnlineControl.publishDate).TotalHours > 12)
		{
			FbShareBtn.SetActive(true);
		}
		else
		{
			FbShareBtn.SetActive(false);
		}
	}

	#region Public methods
	public void SetOnline()
	{
		if (!online)
		{
			online = true;

			Debug.Log("Set online");
			// Viewers lose the online menu, the chat buttons and the new-game button; players keep
			// the menu collapsed, and the new-game label is reused for chat.
			if (Setting.IsViewer)
			{
				OnlineMenu.ForceHide();
				OnlineMenu.gameObject.SetActive(false);
				ChatBtnLeft.SetActive(false);
				ChatBtnRight.SetActive(false);
				Debug.Log("Set viewer");
				NewGameBtn.transform.parent.gameObject.SetActive(false);
			}
			else
			{
				OnlineMenu.ForceHide();
				OnlineMenu.gameObject.SetActive(true);
				ChatBtnLeft.SetActive(true);
				ChatBtnRight.SetActive(true);
				Debug.Log("Set chat");
				NewGameBtn.text = Localization.Get("chat");
			}
			
			UndoBtn.SetActive(false);
			RedoBtn.SetActive(false);
		
			TopGrid.Reposition();

			// Viewers see both players from the uid1 and uid2 entries of ViewerData; players see
			// their own avatar and the opponent's.
			if (Setting.IsViewer)
			{
				leftAvatar.SetAvatarFromUid((string)Setting.ViewerData["uid1"]);
				rightAvatar.SetAvatarFromUid((string)Setting.ViewerData["uid2"]);
			}
			else
			{
				leftAvatar.SetAvatarFromSetting();
				rightAvatar.SetOppAvatar();
			}

			OnlineStuffLeft.SetActive(true);
			OnlineStuffRight.SetActive(true);

			ChallengePanelInfo.SetActive(false);
		}
	}

	public void SetOffline()
	{
		if (online)
		{
			online = false;
			
			Debug.Log("Set offline");
			
			NewGameBtn.text = Localization.Get("newMatch");
			// Challenge mode hides undo and redo and shows the moves-left panel instead.
			if (Setting.IsChallenge)
			{
				UndoBtn.SetActive(false);
				RedoBtn.SetActive(false);
				ChallengePanelInfo.SetActive(true);
			}
			else
			{
				UndoBtn.SetActive(true);
				RedoBtn.SetActive(true);
				ChallengePanelInfo.SetActive(false);
			}

			OnlineMenu.ForceHide();
			OnlineMenu.gameObject.SetActive(false);

			OnlineStuffLeft.SetActive(false);
			OnlineStuffRight.SetActive(false);

			TopGrid.Reposition();

			leftAvatar.SetAvatarFromSetting();
			rightAvatar.SetAvatarFromSetting();
		}
	}

	IEnumerator PostTakeScreenShot()
	{
		// Set before anything else so that taps during capture and upload are ignored until
		// postPicCallback clears the flag.
		sharingPicture = true;
		yield return 0;
		// Waiting for the end of the frame lets rendering finish before ReadPixels copies the
		// whole screen.
		yield return new WaitForEndOfFrame();

		int width = Screen.width;
		int height = Screen.height;
		Texture2D tex = new Texture2D(width, height, TextureFormat.RGB24, false);
		tex.ReadPixels(new Rect(0,0,width,height), 0, 0);
		tex.Apply();

		byte[] screenshot = tex.EncodeToPNG();
		// Only the PNG bytes are needed after encoding, so the texture is released at once.
		Destroy(tex);

		WWWForm wwwForm = new WWWForm();
		string picName = "Board_" + Time.time + ".png";
		wwwForm.AddBinaryData("image", screenshot, picName);

		InfoDialog.Hide();
		InfoDialog.SetTitle(Localization.Get("info"));
		InfoDialog.SetContent(Localization.Get("fbSharing"));
		InfoDialog.Show();
		FB.API("me/photos", Facebook.HttpMethod.POST, postPicCallback, wwwForm);
	}

	public void TakeAndShareScreenShot()
	{
		if (sharingPicture)
		{
			return;
		}
		if (!Application.isMobilePlatform)
		{
			InfoDialog.Hide();
			InfoDialog.SetTitle(Localization.Get("error"));
			InfoDialog.SetContent(Localization.Get("fbShareSSFail"));
			InfoDialog.Show();
			return;
		}

		// When not logged in, the busy dialog is shown while the Facebook login runs;
		// LoginCallback then calls this method again to do the capture.
		OnlineControl.InitFB();
		if (FB.IsLoggedIn)
		{
			BusyDialog.Hide();
			StartCoroutine(PostTakeScreenShot());
		}
		else
		{
			BusyDialog.Show(60);

			//Login
			FB.Login("email,publish_actions", LoginCallback);
		}
	}
	
	/// <summary>
	/// After a login the Facebook token is linked to the PlayFab account, ignoring link errors, and
	/// the share starts again; if login fails, only the busy dialog closes.
	/// </summary>
	private void LoginCallback(FBResult result)
	{
		if (FB.IsLoggedIn)
		{
			PlayFab.ClientModels.LinkFacebookAccountRequest request = new PlayFab.ClientModels.LinkFacebookAccountRequest();
			request.AccessToken = FB.AccessToken;
			PlayFab.PlayFabClientAPI.LinkFacebookAccount(request, null, delegate (PlayFab.PlayFabError err)
			                                             {
				//error link account
			});
			TakeAndShareScreenShot();
		}

		BusyDialog.Hide();
	}

	void postPicCallback(FBResult result)
	{
		BusyDialog.Hide();
		// A result without an error counts as success.
		if (result != null && string.IsNullOrEmpty(result.Error))
		{
			InfoDialog.Hide();
			InfoDialog.SetTitle(Localization.Get("info"));
			InfoDialog.SetContent(Localization.Get("fbShareSS"));
			InfoDialog.Show();
		}
		else
		{
			InfoDialog.Hide();
			InfoDialog.SetTitle(Localization.Get("error"));
			InfoDialog.SetContent(Localization.Get("fbShareSSFail"));
			InfoDialog.Show();
		}
		sharingPicture = false;
	}

	public int GetChallengeMoveLeft()
	{
		return challengeMoveLeft;
	}

	/// <summary>
	/// Sets the number of move left to win the match, use this for Challenge Mode
	/// </summary>
	/// <param name="n">Moves Left</param>
	public void SetNumberOfTurnToWin(int n)
	{
		// A negative count marks the challenge as failed; otherwise n = 3, for example, is written
		// into the prefInfo text and stored as 3.
		if (n < 0)
		{
			ChallengeInfoLb.text = Localization.Get("challengeFail");
			challengeMoveLeft = -1;
		}
		else
		{
			ChallengeInfoLb.text = string.Format(Localization.Get("prefInfo"), n);
			challengeMoveLeft = n;
		}
	}
	
	public void RefreshAvatarInViewMode()
	{
		leftAvatar.SetAvatarFromUid((string)Setting.ViewerData["uid1"]);
		rightAvatar.SetAvatarFromUid((string)Setting.ViewerData["uid2"]);
	}

	/// <summary>
	/// Viewers keep the online menu as it is; for players it is collapsed and then shown or hidden.
	/// </summary>
	public void SetEnableClaim(bool enable)
	{
		if (Setting.IsViewer)
		{
			return;
		}
		OnlineMenu.ForceHide();
		OnlineMenu.gameObject.SetActive(enable);
	}

	public void HideLeftFriendBtn()
	{
		FriendBtnLeft.SetActive(false);
	}

	public void HideRightFriendBtn()
	{
		FriendBtnRight.SetActive(false);
	}

	/// <summary>
	/// With both flags set, TestShowFriendBtn returns early from then on.
	/// </summary>
	public void HideFriendBtnForever()
	{
		leftFriended = true;
		rightFriended = true;
		HideLeftFriendBtn();
		HideRightFriendBtn();
	}

	/// <summary>
	/// Does nothing offline or once both sides count as friends. It checks the cache only while a
	/// button is hidden, then shows both buttons and hides the ones whose player is already a
	/// friend.
	/// </summary>
	public void TestShowFriendBtn()
	{
		if (!online)
		{
			return;
		}
		if (leftFriended && rightFriended)
		{
			return;
		}
		if (Setting.IsViewer)
		{
			// Viewer flags are reset and both buttons hidden on every call, so the cache is
			// checked again each time.
			leftFriended = rightFriended = false;
			FriendBtnLeft.SetActive(false);
			FriendBtnRight.SetActive(false);
		}

		if (!FriendBtnLeft.activeSelf || !FriendBtnRight.activeSelf)
		{
			NetworkService service = NetworkService.GetInstance();
			List<PlayFab.ClientModels.FriendInfo> friendCache = service.GetFriendCache();
			// Until PlayFab has answered there is no cache; the next turn tests again.
			if (friendCache == null)
			{
				return;
			}
			int len = friendCache.Count;
			if (Setting.IsViewer)
			{
				// Matches cache usernames against both viewed players and stops once both are
				// found.
				for (int i = 0; i < len; i++)
				{
					if (friendCache[i].Username.Equals((string)Setting.ViewerData["uid1"]))
					{
						leftFriended = true;
					}
					else if (friendCache[i].Username.Equals((string)Setting.ViewerData["uid2"]))
					{
						rightFriended = true;
					}
					if (leftFriended && rightFriended)
					{
						break;
					}
				}
			}
			else
			{
				// A player has one opponent, so finding that name hides both buttons.
				string uid = service.oppName;
				for (int i = 0; i < len; i++)
				{
					if (friendCache[i].Username == uid)
					{
						leftFriended = true;
						rightFriended = true;
						break;
					}
				}
			}
			
			FriendBtnLeft.SetActive(true);
			FriendBtnRight.SetActive(true);
			if (leftFriended)
			{
				FriendBtnLeft.SetActive(false);
			}
			if (rightFriended)
			{
				FriendBtnRight.SetActive(false);
			}
		}
	}
	#endregion
}
