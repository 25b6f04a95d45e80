/*
 * Settings panel that binds its toggles to Setting values for sound, language, board and piece. On
 * enable, PostEnable waits one frame, turns on the toggle matching each stored value and then sets
 * ready. Every toggle handler returns early until ready is true, so the toggles set during setup
 * don't write back into Setting. Hide closes the panel and saves the settings.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;

public class Preference : MonoBehaviour
{
	public UIToggle SoundOn;
	public UIToggle SoundOff;
	public UIToggle English;
	public UIToggle Vietnamese;
	public UIToggle Board1;
	public UIToggle Board2;
	public UIToggle Board3;
	public UIToggle Piece1;
	public UIToggle Piece2;
	public UIToggle Piece3;
	private bool ready;

	void OnEnable()
	{
		StartCoroutine (PostEnable ());
	}
	
	IEnumerator PostEnable()
	{
		// Waits one frame before setting the toggles.
		yield return 0;
		if (Setting.Sound)
		{
			SoundOn.value = true;
		}
		else
		{
			SoundOff.value = true;
		}
		// A language name other than these two leaves both toggles as they are.
		var langName = Setting.GetLanguageName();
		switch (langName)
		{
			case "English":
				English.value = true;
				break;
			case "Vietnamese":
				Vietnamese.value = true;
				break;
		}

		// Any board id other than 2 or 3, such as 0 or 7, selects Board1; piece ids below follow
		// the same rule.
		switch (Setting.BoardID)
		{
			default:
				Board1.value = true;
				break;
			case 2:
				Board2.value = true;
				break;
			case 3:
				Board3.value = true;
				break;
		}
		switch (Setting.PieceID)
		{
			default:
				Piece1.value = true;
				break;
			case 2:
				Piece2.value = true;
				break;
			case 3:
				Piece3.value = true;
				break;
		}
		ready = true;
	}

	public void OnToggleSound()
	{
		if (!ready)
		{
			return;
		}
		Setting.Sound = SoundOn.value;
		// Turning sound off both pauses the listener and sets its volume to 0; turning it on
		// restores volume 1.
		AudioListener.pause = ! Setting.Sound;
		AudioListener.volume = Setting.Sound? 1 : 0;
	}

	public void OnToggleLanguage()
	{
		if (!ready)
		{
			return;
		}
		// If neither toggle is on (one may report off before the other reports on), the language
		// stays unchanged.
		if (English.value)
		{
			Localization.language = "English";
			Setting.SetLanguageName(Localization.language);
		}
		else if (Vietnamese.value)
		{
			Localization.language = "Vietnamese";
			Setting.SetLanguageName(Localization.language);
		}
	}

	public void OnToggleBoard()
	{
		if (!ready)
		{
			return;
		}
		if (Board1.value)
		{
			Setting.BoardID = 1;
		}
		else if (Board2.value)
		{
			Setting.BoardID = 2;
		}
		else if (Board3.value)
		{
			Setting.BoardID = 3;
		}
	}

	public void OnTogglePiece()
	{
		if (!ready)
		{
			return;
		}
		if (Piece1.value)
		{
			Setting.PieceID = 1;
		}
		else if (Piece2.value)
		{
			Setting.PieceID = 2;
		}
		else if (Piece3.value)
		{
			Setting.PieceID = 3;
		}
	}

	public void Hide()
	{
		gameObject.SetActive(false);
		Setting.SaveSetting();
	}
}
