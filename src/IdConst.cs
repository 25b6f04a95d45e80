/*
 * Compile-time string constants for the ads, PlayFab title and store-page identifiers, which other
 * code reads without creating an instance.
 */
using UnityEngine;

public class IdConst {
	public const string UNITY_ADS_ID = "YOUR_UNITY_ADS_ID";
	public const string PLAYFAB_ID = "YOUR_PLAYFAB_TITLE_ID";
	public const string APPNEXT_ADS_ID = "YOUR_APPNEXT_PLACEMENT_ID";
	public const string APP_GOOGLE_PLAY_URL = "market://details?id=com.example.chinesechess";
	public const string APP_SLIDE_ME_URL = "http://slideme.org/application/cchess-2016";
}
