/*
 * Drives the main menu. On start it copies saved preferences into the side and difficulty toggles
 * and wires the shared network service's callbacks. It then either restores a live online session
 * or starts a silent login from stored credentials. Every login path follows the same chain: get a
 * connector address, log out any earlier session through LogoutCb, ask the game server whether the
 * name may log in, then call PlayFab. Each PlayFab result is saved into Setting, and its session
 * ticket is authenticated with the game server before stats are shown and the lobby is joined.
 * While InputEater is active, the menu click handlers return early.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System;
using PlayFab.ClientModels;
using PlayFab;
using Facebook;
using Facebook.MiniJSON;

public class Login: MonoBehaviour
{
	/// <summary>
	/// Statistics from the last successful fetch. GetUserInfo redraws from it instead of calling
	/// PlayFab again, and LogoutCb clears it so the next account fetches its own stats.
	/// </summary>
	private GetUserStatisticsResult LastUserInfo = null;

	public OnlineControl OnlineOnOff;
	public GameObject GameSettingDialog;
	public UIToggle PlayRedToggle;
	public UIToggle PlayBlackToggle;
	public UIToggle Play2PToggle;
	public UIToggle EasyToggle;
	public UIToggle MediumToggle;
	public UIToggle HardToggle;
	public UILabel OnlineBtnLabel;
	public InfomationDialog InfoDialog;
	public GameObject Preference;
	public UserInfoTab UserInfo;
	public UserPanel UserPanel;
	public BusyDialog BusyDialog;
	public FriendListPanel FriendList;
	public LibraryPanel LibraryList;
	public GameObject InputEater;
	public OnlineGameDialog OnlineGameDialog;

	static System.Action<string> mp;

	/// <summary>
	/// Records whether matchmaking was running when focus was lost, so OnApplicationFocus can
	/// restart it when focus returns.
	/// </summary>
	private bool findingBeforePause;

	/// <summary>
	/// Set in OnDestroy. The PlayFab callbacks check it and return, because they can arrive after
	/// this menu has been destroyed.
	/// </summary>
	private bool destroyed = false;

	/// <summary>
	/// Static, so both survive reloading this scene. Both start at the time the class is first
	/// used, which delays the first rate prompt by 30 minutes and the first menu ad by 3 minutes.
	/// </summary>
	static DateTime LastMenuAccess=DateTime.Now;
	static DateTime LastRateAsk = DateTime.Now;

	public void ToggleActive()
	{
		InputEater.SetActive (!InputEater.activeSelf);
	}

	void Awake()
	{
		StartApp.StartAppWrapper.init();
	}

	void Start ()
	{
		Screen.sleepTimeout = SleepTimeout.NeverSleep;
		// The PlayFab calls in this class pass no error callback, and this handler is where their
		// errors are shown.
		PlayFabSettings.GlobalErrorHandler = OnPlayFabError;
		// Setting must be loaded first, because LoadSetting copies its modes into the toggles.
		Setting.LoadSetting ();
		LoadSetting ();
		AudioListener.pause = !Setting.Sound;
		AudioListener.volume = Setting.Sound ? 1 : 0;

		PlayFabSettings.TitleId = IdConst.PLAYFAB_ID;

		NetworkService ns = NetworkService.GetInstance ();

		// Coming back with a live session: show the online state and refresh stats and the lobby
		// instead of logging in again.
		if (Setting.SessionTicket != null
			&& ns.IsLogin
			&& ns.HasPomelo ()
		) {
			OnlineOnOff.SetOnline ();
			StartCoroutine (PostOnline ());
		} else {
			OnlineOnOff.SetOffline ();
			InputEater.SetActive (false);
		}

		ns.OnDisconnected = OnDiconnectFromPomelo;
		// mto arrives in milliseconds, so 60000 becomes a 60-second turn timeout. The setting is
		// saved before the game scene is loaded.
		ns.OnFoundOpponent = (string uid1, string uid2, int rto, int mto) => {
			
			Setting.TURN_TIME_OUT = mto / 1000;
			Setting.IsOnlineGame = true;
			Setting.SaveSetting ();
			StartCoroutine (ToGame ());
		};
		
		// Matching invite
		NetworkService.GetInstance ().OnMatchInvitation = (string sender, string rid) => {
			
			InfoDialog.Hide ();
			InfoDialog.SetTitle (Localization.Get ("info"));
			InfoDialog.SetContent(string.Format(Localization.Get ("matchInviteGot"), sender));
			// Accepting joins the room id sent with the invitation. Declining sends a refusal back
			// to the sender.
			InfoDialog.AddButton (Localization.Get ("yes"), () => {
				
				OnlineGameDialog.JoinRoom (rid);
				
				InfoDialog.HideExe();
			}, false);				
			InfoDialog.AddButton (Localization.Get ("no"), () => {
				
				NetworkService.GetInstance ().RefuseMatchInvitation (sender, null);
				InfoDialog.HideExe();
			}, true);				
			InfoDialog.Show();			
		};
		
		NetworkService.GetInstance ().OnMatchInvitationRefuse = (string sender) => {
			InfoDialog.Hide();
			InfoDialog.SetTitle (Localization.Get ("info"));
			InfoDialog.SetContent(string.Format(Localization.Get ("matchInviteRefuse"), sender));
			InfoDialog.Show();
		};

		// When already connected, only the "finding" label is restored, and only if matchmaking is
		// still running. When not connected, a silent login is tried.
		if (ns.IsConnectedToConnector ()) {
			if (ns.FindingOpponent) {
				ShowInfoDialog ("findingOpponent", false);

				OnlineBtnLabel.text = Localization.Get ("finding");
			}
		} else {
			StartCoroutine(AutoLogin());
		}

		Localization.language = Setting.GetLanguageName ();

		ns.OnPing = (string msg) => {
			Debug.Log (msg);
		};
		
		StartApp.StartAppWrapper.init ();
		StartApp.StartAppWrapper.loadAd ();

		var now = DateTime.Now;
		var t = now-LastRateAsk;
		// Worked example: on a scene load 31 minutes after the last ask, with RateAskCount at 1,
		// the prompt shows and the count becomes 2. Choosing Ok sets the count to 999, so the
		// prompt never appears again.
		if(t.TotalMinutes>30 && Setting.RateAskCount<3)
		{
			Setting.RateAskCount++;
			LastRateAsk = now;
			Setting.SaveSetting();
			InfoDialog.Hide ();
			InfoDialog.SetTitle (Localization.Get ("notification"));
			InfoDialog.SetContent(Localization.Get ("rateContent"));
			InfoDialog.AddButton ("Ok", () => {
				Application.OpenURL("market://details?id=com.prirefen.cchessonline2016");
				Setting.RateAskCount=999;
				Setting.SaveSetting();
				InfoDialog.Hide();
			}, false);				
			InfoDialog.AddButton (Localization.Get ("cancel"), () => {
				
				InfoDialog.Hide();
			}, false);				
			InfoDialog.Show();
		}
		else
		{
			// The ad is checked only when no rate prompt was shown. It appears at most once every
			// 3 minutes of menu visits.
			t = now-LastMenuAccess;
			if(t.TotalMinutes>3)
			{
				LastMenuAccess=now;
				StartCoroutine(ShowAds());
			}
		}
	}

	/// <summary>
	/// Waits half a second before showing the ad, then another half second before preloading the
	/// next one.
	/// </summary>
	IEnumerator ShowAds()
	{
		yield return new WaitForSeconds(0.5f);
		StartApp.StartAppWrapper.showAd();
		yield return new WaitForSeconds(0.5f);
		StartApp.StartAppWrapper.loadAd();
	}

	/// <summary>
	/// Does nothing beyond the busy dialog when the stored username or auth key is empty, or when a
	/// connector is already reached. Otherwise it restores PlayFab's auth key, fetches a connector
	/// address, logs out any stale session and asks the server about the name. A code of 2 replays
	/// the login with the stored Facebook or password credentials. A code of 1 only hides the busy
	/// dialog, and any other code shows a connection error.
	/// </summary>
	IEnumerator AutoLogin()
	{
		BusyDialog.Show (1);

		yield return 0;

		if (Setting.Username == null
			|| Setting.Username.Length == 0
			|| Setting.AuthKey == null
			|| Setting.AuthKey.Length == 0) {
			yield break;
		}

		PlayFabClientAPI.AuthKey = Setting.AuthKey;

		BusyDialog.Show (60);
		
		NetworkService ns = NetworkService.GetInstance ();
		
		if (!ns.IsConnectedToConnector ()) {
			
			ns.GetConnectorAddress ((bool err, int errCode) => {
				
				if (err) {
					OnlineOnOff.SetOffline ();
					InputEater.SetActive (false);
					
					BusyDialog.Hide ();
					
					// An error code of 2 is reported as a version mismatch, and any other failure
					// as a connector failure.
					if (errCode == 2) {
						ShowInfoDialog ("versionNotMatch", true);
					} else {
						ShowInfoDialog ("connectConnectorFail", true);
					}
					
					return;
				}
				
				BusyDialog.Show (30);
				
				// Runs the next step one frame later through CoroutineWithCallback, not directly
				// inside the network callback.
				StartCoroutine (CoroutineWithCallback (() => {
					BusyDialog.Show (30);
					
					LogoutCb (() => {
						BusyDialog.Show (30);
						
						ns.IsLoginToPomelo (Setting.Username, (bool err2, string msg, int code) => {
							
							if (code == 2) {
								BusyDialog.Show (30);
								
								Debug.Log ("Force login");
								
								if (Setting.UseFbAccount) {
									FacebookLogin ();
								} else {
									LoginClick (Setting.Username, Setting.Password);
								}
								
							} else {
								if (code != 1) {
									ShowInfoDialog ("connectConnectorFail", true);
								}
								
								BusyDialog.Hide ();
							}
						});
						
					});
					
					// These lines run as soon as LogoutCb is started, not when the login finishes.
					// The menu therefore shows offline until AuthenticateSessionTicket sets it
					// online.
					OnlineOnOff.SetOffline ();
					InputEater.SetActive (false);
				}));
			});
		}
	}
	
	/// <summary>
	/// Non-error notices are dropped while this menu object is inactive, but errors always show.
	/// The busy dialog is hidden as well, so callers that end in a message need not hide it.
	/// </summary>
	void ShowInfoDialog (string key, bool error)
	{
		if (!error && !gameObject.activeSelf) {
			return;
		}
		
		InfoDialog.Hide ();
		
		InfoDialog.SetTitle (Localization.Get (error ? "error" : "notification"));
		InfoDialog.SetContent (Localization.Get (key));
		InfoDialog.Show ();
		
		BusyDialog.Hide ();
	}
	
	/// <summary>
	/// Defers callback by one frame.
	/// </summary>
	IEnumerator CoroutineWithCallback (System.Action callback)
	{
		yield return 0;
		callback ();
	}

	/// <summary>
	/// A lost server connection resets the menu to offline and restores the online button's normal
	/// label.
	/// </summary>
	void OnDiconnectFromPomelo()
	{
		ShowInfoDialog ("offline", true);
		OnlineBtnLabel.text = Localization.Get ("onlineGame");
		BusyDialog.Hide ();
		
		OnlineOnOff.SetOffline ();
		InputEater.SetActive (false);
	}

	// Update is called once per frame
	void Update ()
	{
		// Pumps the shared network service once per frame.
		NetworkService.GetInstance ().Update ();
	}

	/// <summary>
	/// Matchmaking is cancelled when the app loses focus and restarted when focus returns, but only
	/// if it was running before.
	/// </summary>
	void OnApplicationFocus (bool focus)
	{
		if (focus) {
			if (findingBeforePause) {
				findingBeforePause = false;
				FindOpponent ();
			}
		} else {

			NetworkService ns = NetworkService.GetInstance ();

			findingBeforePause = ns.FindingOpponent;

			if (ns.FindingOpponent) {
				CancelFindOpponent ();
			}
		}
	}

	/// <summary>
	/// Detaches this menu's handlers from the shared network service and PlayFab so they are not
	/// invoked on a destroyed object, then saves settings.
	/// </summary>
	void OnDestroy()
	{
		destroyed = true;

		NetworkService ns = NetworkService.GetInstance ();

		ns.OnDisconnected = null;
		ns.ClearCallback ();

		PlayFabSettings.GlobalErrorHandler = null;

		Setting.SaveSetting ();
	}

	/// <summary>
	/// Waits one frame, then shows cached stats if any exist, or fetches them when none are cached.
	/// It then enters the lobby without starting matchmaking.
	/// </summary>
	IEnumerator PostOnline ()
	{
		yield return 0;

		if (LastUserInfo != null) {
			GetUserInfoResult (LastUserInfo);
		}

		GetUserInfo ();

		if (!NetworkService.GetInstance ().InLobby) {
			JoinLobby (false);
		}

		yield return new WaitForSeconds (3);
	}

	/// <summary>
	/// DifficultMode 0 selects easy and 1 selects medium, and any other value falls through to
	/// hard. GameMode works the same way: 0 is red, 1 is black, and any other value is two-player.
	/// </summary>
	private void LoadSetting()
	{
		if (Setting.DifficultMode == 0)
			EasyToggle.value = true;
		else if(Setting.DifficultMode==1)
			MediumToggle.value = true;
		else
			HardToggle.value = true;
		
		if (Setting.GameMode == 0)
			PlayRedToggle.value = true;
		else if(Setting.GameMode==1)
			PlayBlackToggle.value = true;
		else
			Play2PToggle.value = true;
	}

	/// <summary>
	/// The inverse of LoadSetting, which also derives the AI Difficulty: easy gives 0, medium gives
	/// 4 and hard gives 6. For example, a checked Medium toggle stores DifficultMode 1 and
	/// Difficulty 4.
	/// </summary>
	private void SaveSetting()
	{
		if(PlayRedToggle.value)
			Setting.GameMode = 0;
		else if (PlayBlackToggle.value)
			Setting.GameMode = 1;
		else
			Setting.GameMode = 2;
		
		if (EasyToggle.value)
		{
			Setting.Difficulty = 0;
			Setting.DifficultMode = 0;
		}
		else if (MediumToggle.value)
		{
			Setting.Difficulty = 4;
			Setting.DifficultMode = 1;
		}
		else
		{
			Setting.Difficulty = 6;
			Setting.DifficultMode = 2;
		}
		
		Setting.SaveSetting();
	}

	public void ClearLoginData()
	{
		Setting.ClearLoginData ();
	}

	/// <summary>
	/// When logged in, cb runs only after the server answers the logout. When not logged in, it
	/// runs at once. The Facebook logout and the clearing of cached stats happen in this same call
	/// whatever the server answers.
	/// </summary>
	private void LogoutCb(System.Action cb)
	{
		// With no callback, as with a plain Logout, the busy dialog is not shown, only hidden
		// afterwards.
		if (cb != null) {
			BusyDialog.Show (30);
		}
		
		NetworkService ns = NetworkService.GetInstance ();
		if (ns.IsLogin) {
			ns.Logout ((bool err, string msg) => {
				
				if (cb != null) {
					cb ();
				}
				
				BusyDialog.Hide ();
			});
		} else {
			if (cb != null) {
				cb ();
			}
			
			BusyDialog.Hide ();
		}
		
		if (FB.IsLoggedIn) {
			FB.Logout ();
		}
		
		LastUserInfo = null;
	}
	
	public void Logout()
	{
		LogoutCb (null);
	}

	/// <summary>
	/// Stops at empty fields. When not yet connected, it fetches a connector address and re-enters
	/// itself one frame later, so the rest runs only once connected. It then logs out the earlier
	/// session and checks the name with the game server.
	/// </summary>
	public void LoginClick(string username, string password)
	{
		if (username == null || username.Length == 0
		    || password == null || password.Length == 0) {
			ShowInfoDialog ("usernamePasswordEmpty", true);
			
			BusyDialog.Hide ();
			
			return;
		}
		
		BusyDialog.Show (60);
		
		NetworkService ns = NetworkService.GetInstance ();
		
		if (!ns.IsConnectedToConnector ()) {
			
			ns.GetConnectorAddress ((bool err, int errCode) => {
				
				if (err) {
					OnlineOnOff.SetOffline ();
					InputEater.SetActive (false);
					
					BusyDialog.Hide ();
					
					if (errCode == 2) {
						ShowInfoDialog ("versionNotMatch", true);
					} else {
						ShowInfoDialog ("connectConnectorFail", true);
					}
					
					return;
				}
				
				StartCoroutine (CoroutineWithCallback (() => {
					LoginClick (username, password);
				}));
			});
			return;
		}
		
		BusyDialog.Show (30);
		LogoutCb (() => {
			
			ns.IsLoginToPomelo (username, (bool err, string msg, int code) => {
				
				// Code 2 lets the login go ahead. Credentials are stored before PlayFab answers,
				// so AutoLogin can replay them; the result goes to OnLoginResult. Code 1 is
				// reported as an existing login.
				if (code == 2) {
					BusyDialog.Show (30);

					Setting.Username = username;
					Setting.Password = password;
					
					Setting.UseFbAccount = false;
					
					PlayFabClientAPI.LoginWithPlayFab (new LoginWithPlayFabRequest () {
						Username = username,
						Password = password
					}, OnLoginResult, null);
					
				} else {
					if (code == 1) {
						ShowInfoDialog ("loginExist", true);
					} else {
						ShowInfoDialog ("connectConnectorFail", true);
					}
					
					BusyDialog.Hide ();
				}
				
			});
			
		});
		
		OnlineOnOff.SetOffline ();
		InputEater.SetActive (false);
	}
	
	/// <summary>
	/// Uses the same connect-and-re-enter pattern as LoginClick. After logging out it hands over to
	/// the Facebook SDK, and LoginCallback continues only if the SDK reports a logged-in user.
	/// </summary>
	public void FacebookLogin()
	{
		OnlineControl.InitFB ();
		
		BusyDialog.Show (60);
		
		NetworkService ns = NetworkService.GetInstance ();
		
		if (!ns.IsConnectedToConnector ()) {
			
			ns.GetConnectorAddress ((bool err, int errCode) => {
				
				if (err) {
					OnlineOnOff.SetOffline ();
					InputEater.SetActive (false);
					
					BusyDialog.Hide ();
					
					if (errCode == 2) {
						ShowInfoDialog ("versionNotMatch", true);
					} else {
						ShowInfoDialog ("connectConnectorFail", true);
					}
					
					return;
				}
				
				StartCoroutine (CoroutineWithCallback (() => {
					FacebookLogin ();
				}));
			});
			return;
		}
		
		BusyDialog.Show (30);
		LogoutCb (() => {
			
			OnlineOnOff.SetOffline ();
			InputEater.SetActive (false);
			
			var perms = new List<string>(){"public_profile", "email", "user_friends"};
			FB.Login ("email,publish_actions", LoginCallback);
		});
		
	}
	
	void LoginCallback (FBResult result)
	{
		if (FB.IsLoggedIn) {
			OnLoggedIn ();
		} else {
			BusyDialog.Hide ();
		}
	}
	
	/// <summary>
	/// Derives the game username from the Facebook profile. With an email, the username is the part
	/// before "@". Otherwise it is the first name plus the last five characters of the user id,
	/// with spaces turned into underscores. For example, first name "X Y" with id "9876543210"
	/// gives "X_Y43210". A profile with neither field ends the login.
	/// </summary>
	void OnLoggedIn ()
	{
		BusyDialog.Show (30);
		
		FB.API ("/me?fields=id,first_name,email,friends.limit(100).fields(first_name,id),permissions", HttpMethod.GET, (FBResult result) => {
			var dict = Json.Deserialize (result.Text) as Dictionary<string, object>;
			object obj = 0;
			if (dict != null && dict.TryGetValue ("email", out obj)) {
				
				String email = obj.ToString ();
				Setting.Username = email.Substring (0, email.IndexOf ("@"));
				
			} else if (dict != null && dict.TryGetValue ("first_name", out obj)) {
				
				String firstName = obj.ToString ();
				Setting.Username = firstName + FB.UserId.Substring (FB.UserId.Length > 5 ? FB.UserId.Length - 5 : 0);
				Setting.Username = Setting.Username.Replace (" ", "_");
				
			} else {
				
				BusyDialog.Hide ();
				return;
			}
			
			NetworkService.GetInstance ().IsLoginToPomelo (Setting.Username, (bool err, string msg, int code) => {
				
				if (code == 2) {
					BusyDialog.Show (30);
					
					// Clearing the password and flagging a Facebook account makes AutoLogin take
					// the Facebook path later. CreateAccount makes the first Facebook login create
					// the PlayFab account.
					Setting.Password = string.Empty;
					Setting.UseFbAccount = true;
					
					PlayFabClientAPI.LoginWithFacebook (new LoginWithFacebookRequest () {
						CreateAccount = true,
						AccessToken = FB.AccessToken
					}, OnLoginResult, null);
					
				} else {
					if (code == 1) {
						ShowInfoDialog ("loginExist", true);
					} else {
						ShowInfoDialog ("connectConnectorFail", true);
					}
					
					BusyDialog.Hide ();
				}
				
			});
			
		}, null);
		
	}
	
	/// <summary>
	/// With nothing cached, it requests statistics and user data in parallel, and
	/// GetUserDataCallback hides the busy dialog. With a cache, it only redraws from it.
	/// </summary>
	public void GetUserInfo ()
	{
		if (LastUserInfo == null) {
			BusyDialog.Show (30);

			PlayFabClientAPI.GetUserStatistics (new GetUserStatisticsRequest (), GetUserInfoResult, null);
			PlayFabClientAPI.GetUserData (new GetUserDataRequest(), GetUserDataCallback, null);
		} else {
			GetUserInfoResult(LastUserInfo);
		}
	}

	/// <summary>
	/// A missing or non-numeric "avatar" entry leaves AvatarId at 0. A number is clamped into
	/// 0..NUMBER_OF_AVATAR-1, so 15 with 10 avatars becomes 9. The chosen id is also sent to the
	/// game server, and solved challenges are loaded when present.
	/// </summary>
	private void GetUserDataCallback(GetUserDataResult result)
	{
		if (destroyed)
			return;
		
		UserDataRecord dataRecord = result.Data.ContainsKey("avatar") ? result.Data["avatar"] : null;
		
		Setting.AvatarId = 0;
		if (dataRecord != null) {
			int.TryParse (dataRecord.Value, out Setting.AvatarId);
			Setting.AvatarId = Mathf.Clamp (Setting.AvatarId, 0, Setting.NUMBER_OF_AVATAR - 1);
		}
		UserInfo.SetAvatar (Setting.AvatarId);
		UserPanel.SetAvatar ();
		
		NetworkService.GetInstance ().SetUserAvatar (Setting.AvatarId, null);
		
		if (result.Data.ContainsKey ("Challenge")) {
			Setting.LoadSolvedMatches (result.Data ["Challenge"].Value.ToString ());
		}
		
		Setting.SaveSetting ();
		BusyDialog.Hide ();
	}
	
	/// <summary>
	/// Each missing statistic shows as 0. The name comes from the network service, not from
	/// Setting. The result is cached for later calls.
	/// </summary>
	private void GetUserInfoResult(GetUserStatisticsResult result)
	{
		if (destroyed)
			return;
		
		string username = NetworkService.GetInstance().Username;
		var info = result.UserStatistics;

		Setting.score = info.ContainsKey("score") ? info["score"] : 0;
		UserInfo.SetName (username);
		UserInfo.SetWin (info.ContainsKey("win") ? info["win"] : 0);
		UserInfo.SetDraw (info.ContainsKey("draw") ? info["draw"] : 0);
		UserInfo.SetLose (info.ContainsKey("lose") ? info["lose"] : 0);
		UserInfo.SetScore (Setting.score);
		UserInfo.InitAvatarList ();
		
		UserPanel.SetUserName (username);
		UserPanel.SetMessageCount (NetworkService.GetInstance ().GetNumberOfPendingMessage ());
		
		LastUserInfo = result;
	}

	/// <summary>
	/// Saves the ticket, id and PlayFab's current auth key so AutoLogin can resume next time. It
	/// then sets the display name to the stored username, loads stats and authenticates the ticket
	/// with the game server.
	/// </summary>
	private void OnLoginResult(LoginResult result)
	{
		if (destroyed)
			return;
		
		Setting.SessionTicket = result.SessionTicket;
		Setting.PlayFabId = result.PlayFabId;
		Setting.AuthKey = PlayFabClientAPI.AuthKey;
		Setting.SaveSetting ();
		
		BusyDialog.Show (30);
		
		SetUserTitle ();
		
		GetUserInfo ();

		AuthenticateSessionTicket (Setting.Username, Setting.SessionTicket);
	}
	
	private void SetUserTitle()
	{
		PlayFabClientAPI.UpdateUserTitleDisplayName (new UpdateUserTitleDisplayNameRequest() {
			DisplayName = Setting.Username
		}, null, null);
	}
	
	/// <summary>
	/// An empty ticket or a failed check returns quietly unless forceLogin is set, which falls back
	/// to a fresh password login. On success the menu goes online and optionally joins the lobby,
	/// which then also starts matchmaking. It shows stats and runs PostOnline.
	/// </summary>
	private void AuthenticateSessionTicket(string usrname, string ticket, bool joinLobby = false, bool forceLogin = false)
	{
		if (ticket == null || ticket.Length == 0) {
			if (forceLogin) {
				LoginClick(usrname, Setting.Password);
			}
			
			return;
		}
		
		NetworkService.GetInstance ().AuthenticateSessionTicket (usrname, ticket, (bool err) => {
			
			if (err) {
				if (forceLogin) {
					BusyDialog.Show (30);
					
					LoginClick (usrname, Setting.Password);
				}
				
				return;
			}
			
			if (joinLobby) {
				JoinLobby ();
			}
			
			OnlineOnOff.SetOnline ();
			if (LastUserInfo != null) {
				GetUserInfoResult (LastUserInfo);
				
				BusyDialog.Hide ();
			} else {
				GetUserInfo ();
			}
			
			StartCoroutine (PostOnline ());
		});
	}
	
	/// <summary>
	/// When findOpp is true, a successful entry goes straight to FindOpponent, which hides the busy
	/// dialog itself.
	/// </summary>
	private void JoinLobby(bool findOpp = true)
	{
		BusyDialog.Show (30);
		
		NetworkService ns = NetworkService.GetInstance();
		
		ns.EnterLobby ((bool err, string msg) => {
			
			if(!err) {
				Debug.Log("Enter lobby successfully");
				if (findOpp) {
					FindOpponent();
				} else {
					BusyDialog.Hide();
				}
			} else {
				BusyDialog.Hide();
			}
		});
		
	}
	
	/// <summary>
	/// On success, shows the "finding" notice and relabels the online button. A server error is
	/// reported as a connector failure.
	/// </summary>
	private void FindOpponent()
	{
		BusyDialog.Show (30);
		
		NetworkService ns = NetworkService.GetInstance ();
		
		ns.FindOpponent ((bool err, string msg) => {
			
			if (err) {
				// Disconnect
				
				ShowInfoDialog ("connectConnectorFail", true);
			} else {
				
				ShowInfoDialog ("findingOpponent", false);
				
				OnlineBtnLabel.text = Localization.Get ("finding");
			}
			
			BusyDialog.Hide ();
		});
	}

	/// <summary>
	/// Mirrors FindOpponent and restores the online button's normal label on success.
	/// </summary>
	private void CancelFindOpponent()
	{
		BusyDialog.Show (30);
		
		NetworkService ns = NetworkService.GetInstance ();
		
		ns.CancelFindOpponent ((bool err, string msg) => {
			
			if (err) {
				// Disconnect
				
				ShowInfoDialog ("connectConnectorFail", true);
			} else {
				
				ShowInfoDialog ("endFindingOpponent", false);
				
				OnlineBtnLabel.text = Localization.Get ("onlineGame");
			}
			
			BusyDialog.Hide ();
		});
	}

	/// <summary>
	/// Checks for empty fields and for matching passwords before any network call. It then follows
	/// the connect-and-re-enter pattern of LoginClick. Username is stored only from PlayFab's reply
	/// in OnRegisterCallback.
	/// </summary>
	public void RegisterClick(string username, string password, string confirmPassword, string email)
	{
		if (username == null || username.Length == 0
		    || password == null || password.Length == 0
		    || confirmPassword == null || confirmPassword.Length == 0
		    || email == null || email.Length == 0) {
			ShowInfoDialog ("usernamePasswordEmailEmpty", true);
			
			return;
		}
		
		if (!password.Equals(confirmPassword)) {
			ShowInfoDialog ("passwordConfirmNotMatch", true);
			
			return;
		}
		
		BusyDialog.Show (60);
		
		NetworkService ns = NetworkService.GetInstance ();
		
		if (!ns.IsConnectedToConnector ()) {
			
			ns.GetConnectorAddress ((bool err, int errCode) => {
				
				if (err) {
					OnlineOnOff.SetOffline ();
					InputEater.SetActive (false);
					
					BusyDialog.Hide ();
					
					if (errCode == 2) {
						ShowInfoDialog ("versionNotMatch", true);
					} else {
						ShowInfoDialog ("connectConnectorFail", true);
					}
					
					return;
				}
				
				StartCoroutine (CoroutineWithCallback (() => {
					RegisterClick (username, password, confirmPassword, email);
				}));
			});
			return;
		}
		
		BusyDialog.Show (30);
		
		LogoutCb (() => {
			
			OnlineOnOff.SetOffline ();
			InputEater.SetActive (false);
			
			Setting.Password = password;
			Setting.UseFbAccount = false;
			PlayFabClientAPI.RegisterPlayFabUser (new RegisterPlayFabUserRequest () {
				Username = username,
				Password = password,
				Email = email
			}, OnRegisterCallback, null);
			
		});
	}

	/// <summary>
	/// Same steps as OnLoginResult, but it takes the username from the registration reply and does
	/// not set a display name.
	/// </summary>
	private void OnRegisterCallback(RegisterPlayFabUserResult result)
	{
		if (destroyed)
			return;
		
		Setting.SessionTicket = result.SessionTicket;
		Setting.Username = result.Username;
		Setting.PlayFabId = result.PlayFabId;
		Setting.AuthKey = PlayFabClientAPI.AuthKey;
		
		Setting.SaveSetting();
		
		BusyDialog.Show (30);
		
		GetUserInfo ();
		AuthenticateSessionTicket (Setting.Username, Setting.SessionTicket);
	}

	/// <summary>
	/// Account-linking errors are ignored. NotAuthenticated logs out and opens the login tab, but
	/// only while the menu shows online. Other codes are looked up by their enum name as
	/// localization keys; a known name is shown as its text. An unknown code also logs out and
	/// offers an Ok button that opens the login tab and clears stored login data.
	/// </summary>
	private void OnPlayFabError(PlayFabError error)
	{
		if (destroyed)
			return;
		
		Debug.Log ("Got an error: " + error.Error.ToString());
		
		if (error.Error == PlayFabErrorCode.LinkedAccountAlreadyClaimed || error.Error == PlayFabErrorCode.AccountAlreadyLinked) {
			return;	
		}
		
		if (error.Error == PlayFabErrorCode.NotAuthenticated) {
			if (OnlineOnOff.IsOnline ()) {
				Logout ();
				
				InfoDialog.Hide ();
				OnlineOnOff.OpenTabLogin ();
			}
			
			return;			
		}
		
		InfoDialog.Hide ();
		
		InfoDialog.SetTitle (Localization.Get ("error"));
		
		string errStr = error.Error.ToString ();
		if (Localization.Exists (errStr)) {
			InfoDialog.SetContent (Localization.Get (errStr));
		} else {
			Logout ();
			
			InfoDialog.SetContent (Localization.Get ("onlineGameError"));
			InfoDialog.AddButton ("Ok", () => {
				OnlineOnOff.OpenTabLogin ();
				ClearLoginData ();
				
				InfoDialog.Hide ();
			}, true);
		}
		
		InfoDialog.Show ();
		
		BusyDialog.Hide ();
	}
	
	/// <summary>
	/// Saves the toggle choices into Setting before the offline game scene is loaded one frame
	/// later.
	/// </summary>
	public void NewGameClick()
	{
		SaveSetting ();
		
		Setting.IsOnlineGame = false;
		
		StartCoroutine(ToGame());
	}

	IEnumerator ToGame()
	{
		yield return 0;

		Application.LoadLevel ("OfflineGame");
	}

	/// <summary>
	/// Ignored while InputEater is active. Opening the dialog from here clears trial mode.
	/// </summary>
	public void OpenNewGameDialog()
	{
		if (InputEater.activeSelf)
			return;

		Setting.trialMode = false;

		GameSettingDialog.SetActive(!GameSettingDialog.activeInHierarchy);
	}

	/// <summary>
	/// One button steps through the online states in this order: cancel matchmaking, start
	/// matchmaking, join the lobby, or re-authenticate a stored ticket and then join and match.
	/// With no stored ticket or username, it shows an error.
	/// </summary>
	public void OnlineGameClick()
	{
		if (InputEater.activeSelf)
			return;

		NetworkService ns = NetworkService.GetInstance();
		
		if(ns.FindingOpponent)
		{
			CancelFindOpponent();
		}
		else if (ns.InLobby)
		{
			FindOpponent();
		}
		else if (ns.IsLogin)
		{
			JoinLobby ();
		}
		else if (Setting.SessionTicket != null && Setting.Username != null)
		{
			AuthenticateSessionTicket(Setting.Username, Setting.SessionTicket, true);
		}
		else
		{
			InfoDialog.Hide();
			InfoDialog.SetTitle(Localization.Get("playOnlineError"));
			InfoDialog.SetContent(Localization.Get("onlineGameError"));
			InfoDialog.Show();
		}
	}

	public void PreferenceClick()
	{
		if (InputEater.activeSelf)
			return;

		Preference.SetActive(true);
	}

	/// <summary>
	/// InputEater is inactive here, so ToggleActive turns it on, and the other menu buttons are
	/// ignored until it is toggled back.
	/// </summary>
	public void OpenFriendList()
	{
		if (InputEater.activeSelf)
			return;

		FriendList.gameObject.SetActive (true);
		FriendList.OpenFriendList ();
		ToggleActive ();
	}

	public void OpenPendingList()
	{
		if (InputEater.activeSelf)
			return;
		
		FriendList.gameObject.SetActive (true);
		FriendList.OpenPendingMessageList ();
		ToggleActive ();
	}

	public void ComingSoonClick()
	{
		InfoDialog.Hide ();
		
		InfoDialog.SetTitle (Localization.Get ("comingSoon"));
		InfoDialog.SetContent (Localization.Get ("comingSoonMsg"));
		InfoDialog.Show ();
	}

	/// <summary>
	/// The flags are set before the InputEater check, so they change even when the dialog does not
	/// open.
	/// </summary>
	public void Trial()
	{
		Setting.IsOnlineGame = false;
		Setting.trialMode = true;

		if (InputEater.activeSelf)
			return;
		
		GameSettingDialog.SetActive(!GameSettingDialog.activeInHierarchy);
	}

	public void OpenLibrary()
	{
		if (InputEater.activeSelf)
			return;
		
		LibraryList.Show ();
		ToggleActive ();
	}
}
