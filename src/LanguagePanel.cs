/*
 * Keeps the English and Vietnamese toggles in sync with the saved language and saves a new choice
 * when the user picks another.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class LanguagePanel : MonoBehaviour {
	public UIToggle English;
	public UIToggle Vietnamese;

	private bool ready;

	void OnEnable()
	{
		StartCoroutine (PostEnable ());
	}

	/// <summary>
	/// Settings are read one frame after enabling; ready stays false until the toggles reflect the
	/// saved language, so OnToggleLanguage ignores any toggle events raised before then.
	/// </summary>
	IEnumerator PostEnable()
	{
		yield return 0;

		Setting.LoadSetting ();
		string langName = Setting.GetLanguageName ();

		// An unrecognized name leaves both toggles as they were.
		switch(langName)
		{
		case "English":
			English.value = true;
			break;
		case "Vietnamese":
			Vietnamese.value = true;
			break;
		}

		ready = true;
	}

	public void OnToggleLanguage()
	{
		if (!ready)
			return;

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

		Setting.SaveSetting ();
	}
}
