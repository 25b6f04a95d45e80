/*
 * Keeps the game's settings and login data in static fields and persists them through PlayerPrefs.
 * LoadSetting fills the fields from stored keys, SaveSetting writes them back, and ClearLoginData
 * wipes the credentials, solved matches and avatar. Solved library matches live in the
 * SolvedMatches JSON object, which maps a match id string to its best level. It is stored under
 * the "Challenge" key and is also sent to PlayFab user data when saved. Save and load must use the
 * same key name for each value.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PlayFab;
using PlayFab.ClientModels;
using SimpleJSON;

public class Setting {
	public const string LANGUAGE_ENGLISH = "English";
	public const string LANGUAGE_VIETNAMESE = "Vietnamese";

	public const int VERSION = 1;
	public const int NUMBER_OF_AVATAR = 16;
	public const int NUMBER_OF_MATCHES_PER_LIBRARY_PAGE = 10;

	public const float ANIMATION_PIECE_TIME = 0.5f;
	public const float FAST_ANIMATION_PIECE_TIME = 0.05f;

	public const int LIBRARY_EASY_TURN_TO_WIN = 1;
	public const int LIBRARY_MEDIUM_TURN_TO_WIN = 5;
	public const int LIBRARY_HARD_TURN_TO_WIN = 11;

	public const int EASY = 0;
	public const int MEDIUM = 1;
	public const int HARD = 2;

	public static bool Sound;
	public static int Language;

	public static int TURN_TIME_OUT = 60;
	public static bool COUNT_TURN_TIME_OUT = true;

	public static int score = 0;
	public static bool trialMode = false;

	/// <summary>
	/// These starting values differ from LoadSetting's fallbacks (GameMode 0, Difficulty EASY).
	/// </summary>
	public static int GameMode = 2;
	public static int Difficulty = Setting.HARD;
	public static int AvatarId = 0;
	public static int CurrentOppAvatarId = 0;
	public static int DifficultMode = 0;
	public static int RateAskCount = 0;

	public static int BoardID = 1;
	public static int PieceID = 1;
	public static int CurrentLibraryMatchId = 0;
	public static int CurrentLibraryPage = 0;
	public static JSONNode SolvedMatches = new JSONClass();

	public static bool UseFbAccount = false;

	public static bool IsOnlineGame = false;
	public static bool IsViewer = false;

	public static bool FastPieceAnimation = false;

	public static JSONNode ViewerData;

	public static bool IsChallenge = false;
	public static JSONNode ChallengeData;

	public static string SessionTicket = null;
	public static string Username = null;
	public static string Password = null;
	public static string PlayFabId = null;
	public static string AuthKey = null;

	/// <summary>
	/// 0 maps to English and 1 to Vietnamese. Any other value falls back to English.
	/// </summary>
	public static string GetLanguageName() {
		switch (Language) {
			case 0: return LANGUAGE_ENGLISH;
			case 1: return LANGUAGE_VIETNAMESE;
			default: return LANGUAGE_ENGLISH;
		}
	}

	/// <summary>
	/// An unknown name leaves Language unchanged, so the previous value is returned.
	/// </summary>
	public static int SetLanguageName(string lang) {
		switch (lang) {
		case LANGUAGE_ENGLISH: Language = 0;break;
		case LANGUAGE_VIETNAMESE: Language = 1;break;
		}
		return Language;
	}

	public static void ClearLoginData() {
		PlayerPrefs.SetString("Username", string.Empty);
		PlayerPrefs.SetString("SessionTicket", string.Empty);
		PlayerPrefs.SetString("Password", string.Empty);
		PlayerPrefs.SetString("PlayFabId", string.Empty);
		PlayerPrefs.SetString("AuthKey", string.Empty);
		
		// The fields become empty strings, not null. SaveSetting would store either one as an
		// empty string.
		AuthKey =  Username = SessionTicket = Password = PlayFabId = string.Empty;
		
		// The stored copy and SolvedMatches in memory are both reset.
		PlayerPrefs.SetString("Challenge", "{}");
		SolvedMatches = new JSONClass();
		PlayerPrefs.SetInt("Avatar", 0);
		AvatarId = 0;

		PlayerPrefs.Save();
	}

	/// <summary>
	/// If parsing throws or returns null, the current SolvedMatches is kept.
	/// </summary>
	public static void LoadSolvedMatches(string data) {
		try {
			JSONNode challenge = JSON.Parse(data);
			if (challenge != null) {
				SolvedMatches = challenge;
			}
		} catch(Exception) {
		}
	}

	/// <summary>
	/// Writes the JSON locally, then pushes it to PlayFab user data with no result or error
	/// callbacks, so nothing here reacts to the upload's outcome.
	/// </summary>
	public static void SaveSolvedMatches() {
		try {
			string challenge = SolvedMatches.ToString();
			PlayerPrefs.SetString("Challenge", challenge);
			UpdateUserDataRequest data = new UpdateUserDataRequest();
			data.Data = new Dictionary<string, string>();
			data.Data.Add("Challenge", challenge);
			PlayFabClientAPI.UpdateUserData(data ,null, null);
		} catch (Exception) {
			// An exception in any step above leaves "{}" as the stored local copy. The Save below
			// runs either way.
			PlayerPrefs.SetString("Challenge", "{}");
		}
		PlayerPrefs.Save();

	}

	/// <summary>
	/// A null node reads as level 0.
	/// </summary>
	public static int GetSolvedMatchesLv(int id) {
		JSONNode n = SolvedMatches[id.ToString()];
		return (n != null)?n.AsInt:0;
	}

	public static void SetSolvedMatchesLv(int id, int lv) {
		
		// This only ever raises a level. With 3 stored, lv 2 does nothing, while lv 5 writes 5
		// under the id and saves it both locally and to PlayFab.
		if (GetSolvedMatchesLv(id) < lv) {

			SolvedMatches.Add(id.ToString(), new JSONData(lv));
			SaveSolvedMatches();
		}
	}

	//--------------------------------------------------------------------------

	public static void SaveSetting() {

		// Null strings are stored as empty strings.
		PlayerPrefs.SetString("Username",  (Username == null)?string.Empty:Username);
		PlayerPrefs.SetString("SessionTicket", (SessionTicket == null)?string.Empty:SessionTicket);
		PlayerPrefs.SetString("Password", (Password == null)?string.Empty:Password);
		PlayerPrefs.SetString("PlayFabId", (PlayFabId == null)?string.Empty:PlayFabId);
		PlayerPrefs.SetString("AuthKey", (AuthKey == null)?string.Empty:AuthKey);
		
		try {
			PlayerPrefs.SetString("Challenge", SolvedMatches.ToString());
		} catch (Exception) {
			PlayerPrefs.SetString("Challenge", "{}");
		}

		PlayerPrefs.SetInt("GameMode", GameMode);
		PlayerPrefs.SetInt("Difficulty", Difficulty);
		PlayerPrefs.SetInt("DifficultMode", DifficultMode);
		PlayerPrefs.SetInt("Language", Language);
		// Booleans are stored as 1 or 0.
		PlayerPrefs.SetInt("Sound", (Sound)?1:0);
		PlayerPrefs.SetInt("Avatar", AvatarId);
		PlayerPrefs.SetInt("UseFbAcc", (UseFbAccount)?1:0);
		PlayerPrefs.SetInt("BoardID", BoardID);
		PlayerPrefs.SetInt("PieceID", PieceID);
		PlayerPrefs.SetInt("RateAskCount", RateAskCount);

		PlayerPrefs.Save();
  }

	public static void LoadSetting() {

		// The null default applies only when a key was never saved. After SaveSetting or
		// ClearLoginData, these come back as empty strings.
		Username = PlayerPrefs.GetString("Username", null);
		SessionTicket = PlayerPrefs.GetString("SessionTicket", null);
		Password = PlayerPrefs.GetString("Password", null);
		PlayFabId = PlayerPrefs.GetString("PlayFabId", null);
		AuthKey = PlayerPrefs.GetString("AuthKey", null);
		
		GameMode = PlayerPrefs.GetInt("GameMode", 0);
		Difficulty = PlayerPrefs.GetInt("Difficulty", EASY);
		DifficultMode = PlayerPrefs.GetInt("DifficultMode", 0);
		// Fallback 1 selects Vietnamese when no language was saved.
		Language = PlayerPrefs.GetInt("Language", 1);
		// Any nonzero stored Sound counts as on, while UseFbAcc is true only for exactly 1.
		Sound = PlayerPrefs.GetInt("Sound", 1) == 0? false:true;
		AvatarId= PlayerPrefs.GetInt("Avatar", 0);
		UseFbAccount = (PlayerPrefs.GetInt("UseFbAcc", 0) == 1);
		BoardID = PlayerPrefs.GetInt("BoardID", 1);
		PieceID = PlayerPrefs.GetInt("PieceID", 1);
		RateAskCount = PlayerPrefs.GetInt("RateAskCount", 0);

		try {
			// With no saved data, the "{}" default parses to an empty object. A parse exception
			// gives a new empty JSONClass.
			SolvedMatches = JSON.Parse(PlayerPrefs.GetString("Challenge", "{}"));
		} catch(Exception) {
			SolvedMatches = new JSONClass();
		}
  }
}
