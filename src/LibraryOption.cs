/*
 * Difficulty chooser for library puzzles: each button sets Setting.DifficultMode to 0, 1 or 2 and
 * shows that level's turn limit from Setting in the info text. Showing the dialog resets it to
 * easy.
 */
using UnityEngine;

public class LibraryOption : MonoBehaviour {
    public UILabel Info;
    public UIToggle Easy;
    public UIToggle Medium;
    public UIToggle Hard;

    public void EasyClick()
    {
        Info.text = string.Format(Localization.Get("prefInfo"), Setting.LIBRARY_EASY_TURN_TO_WIN);
        Setting.DifficultMode = 0;
    }

    public void MediumClick()
    {
        Info.text = string.Format(Localization.Get("prefInfo"), Setting.LIBRARY_MEDIUM_TURN_TO_WIN);
        Setting.DifficultMode = 1;
    }

    public void HardClick()
    {
        Info.text = string.Format(Localization.Get("prefInfo"), Setting.LIBRARY_HARD_TURN_TO_WIN);
        Setting.DifficultMode = 2;
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void Show()
    {
        gameObject.SetActive(true);
        // EasyClick is called directly so the info text and mode are set on every open.
        Easy.Set(true);
        EasyClick();
    }
}
