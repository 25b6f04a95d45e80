/*
 * One library row: shows its 1-based position, keeps the 0-based index, states the winner, shows 0
 * to 3 stars for the solve level and is highlighted while current. Clicking reports to the owning
 * LibraryContent, which clears the previous highlight.
 */
using UnityEngine;

public class LibraryItem : MonoBehaviour {
    public UILabel PosLb;
    public UILabel InfoLb;
    public UISprite Star1;
    public UISprite Star2;
    public UISprite Star3;
    public UISprite Bg;

    [HideInInspector]
    public int index;
    [HideInInspector]
    public bool current;
    [HideInInspector]
    public LibraryContent Content;

    void OnClick()
    {
        Content.SetSelectedItem(this);
    }

    public void SetPos(int pos)
    {
        // Position 7 stores index 6, the value Play sends to the server.
        index = pos - 1;
        PosLb.text = pos.ToString();
    }

    public void SetInfo(bool redWin, int numberOfMoves)
    {
        // The localized format is filled with the localized word for red or black.
        InfoLb.text = string.Format(Localization.Get("libraryItemInfo"), redWin ? Localization.Get("red") : Localization.Get("black"));
    }

    public void SetSolveLv(int lv)
    {
        // Clamping maps -1 to no stars and 5 to three stars, so one of the four cases always
        // applies.
        lv = Mathf.Clamp(lv, 0, 3);

        switch (lv)
        {
            case 0:
                Star1.gameObject.SetActive(false);
                Star2.gameObject.SetActive(false);
                Star3.gameObject.SetActive(false);
                break;
            case 1:
                Star1.gameObject.SetActive(true);
                Star2.gameObject.SetActive(false);
                Star3.gameObject.SetActive(false);
                break;
            case 2:
                Star1.gameObject.SetActive(true);
                Star2.gameObject.SetActive(true);
                Star3.gameObject.SetActive(false);
                break;
            case 3:
                Star1.gameObject.SetActive(true);
                Star2.gameObject.SetActive(true);
                Star3.gameObject.SetActive(true);
                break;
            default:
                break;
        }
    }

    public void SetSelected()
    {
        // Same pale yellow as the current-player row on the leaderboard.
        if (current)
        {
            Bg.color = new Color32(255, 230, 144, 255);
        }
        else
        {
            Bg.color = Color.white;
        }
    }
}
