/*
 * Pages through a library of stored matches and starts one as a puzzle. LoadLibrary fetches the
 * database description once, then LoadPage shows the slice of meta.matches for
 * Setting.CurrentLibraryPage using pooled LibraryItem rows. PrevPage and NextPage move that page
 * number, and SetSelectedItem tracks the highlighted row. Play fetches the selected match by index
 * and passes it to GetMatchCallback, which sets Setting flags and loads the game scene.
 */
using UnityEngine;
using System.Collections.Generic;
using SimpleJSON;

public class LibraryContent : MonoBehaviour {
    /// <summary>
    /// Static, so it outlives this object and scene loads; later LoadLibrary calls skip the
    /// network.
    /// </summary>
    private static JSONNode LibraryCache = null;

    public UIGrid Grid;
    public UIScrollView ScrollView;
    public GameObject ItemPrefab;
    public UILabel PageLb;
    public InfomationDialog InfoDialog;
    public BusyDialog BusyDialog;
    public LibraryOption OptionDialog;

    /// <summary>
    /// True from the start of LoadLibrary until its result or error arrives; blocks repeat loads
    /// and Play.
    /// </summary>
    private bool loading = false;
    private LibraryItem selectedItem;
    private int maxPage;

    private List<LibraryItem> createdItems = new List<LibraryItem>();

    public void LoadLibrary()
    {
        // Rows already built means a page is on screen, so nothing is reloaded.
        if (createdItems.Count > 0 || loading)
            return;

        NetworkService service = NetworkService.GetInstance();
        loading = true;
        BusyDialog.Show(30);

        if (LibraryCache != null)
        {
            // The cached path runs the callback at once, in the same call.
            GetMatchDatabaseSizeCallback(LibraryCache);
        }
        else
        {
            service.GetMatchDatabaseSize((err, data) =>
            {
                if (err)
                {
                    // loading is reset on error so the library can be requested again.
                    loading = false;
                    BusyDialog.Hide();
                    InfoDialog.Hide();
                    InfoDialog.SetTitle(Localization.Get("error"));
                    InfoDialog.SetContent(Localization.Get("libraryLoadError"));
                    InfoDialog.Show();
                }
                else
                {
                    GetMatchDatabaseSizeCallback(data);
                }
            });
        }
    }

    public void ShowOption()
    {
        this.OptionDialog.Show();
    }

    public void Play()
    {
        if (selectedItem == null || loading)
            return;

        BusyDialog.Show(30);
        NetworkService service = NetworkService.GetInstance();
        // selectedItem.index is the 0-based match number set by LibraryItem.SetPos.
        service.GetMatchFromDatabase(selectedItem.index, (err, data) =>
        {
            BusyDialog.Hide();
            if (err)
            {
                InfoDialog.Hide();
                InfoDialog.SetTitle(Localization.Get("error"));
                InfoDialog.SetContent(Localization.Get("libraryLoadMatchError"));
                InfoDialog.Show();
            }
            else
            {
                Setting.CurrentLibraryMatchId = selectedItem.index;
                GetMatchCallback(data);
            }
        });
    }

    public void PrevPage()
    {
        if (Setting.CurrentLibraryPage > 0)
        {
            Setting.CurrentLibraryPage--;
            // The label is 1-based: page 0 of 5 reads "1/5".
            PageLb.text = (Setting.CurrentLibraryPage + 1) + "/" + maxPage;
            LoadPage(Setting.CurrentLibraryPage);
        }
    }

    public void NextPage()
    {
        if (Setting.CurrentLibraryPage < maxPage - 1)
        {
            Setting.CurrentLibraryPage++;
            PageLb.text = (Setting.CurrentLibraryPage + 1) + "/" + maxPage;
            LoadPage(Setting.CurrentLibraryPage);
        }
    }

    public void SetSelectedItem(LibraryItem si)
    {
        if (si == null)
            return;

        if (selectedItem != null)
        {
            selectedItem.current = false;
            selectedItem.SetSelected();
        }

        selectedItem = si;
        si.current = true;
        si.SetSelected();
    }

    private LibraryItem obtainItem(int index, int pos)
    {
        // A hidden row at slot index is reused; LoadPage hides all rows first, so each slot on a
        // page is reused in order.
        if (index < createdItems.Count && !createdItems[index].gameObject.activeSelf)
        {
            createdItems[index].gameObject.SetActive(true);
            createdItems[index].SetPos(pos);
            return createdItems[index];
        }
        else
        {
            GameObject go = NGUITools.AddChild(this.Grid.gameObject, ItemPrefab);
            LibraryItem li = go.GetComponent<LibraryItem>();
            li.SetPos(pos);
            createdItems.Add(li);
            return li;
        }
    }

    private void LoadPage(int page)
    {
        if (LibraryCache == null)
            return;

        var data = LibraryCache;
        int size = data["size"].AsInt;
        var meta = data["meta"].AsObject;
        var matches = meta["matches"].AsArray;

        // Pages round up: with 45 matches and, say, 20 per page, 45/20 = 2.25 gives 3 pages.
        maxPage = Mathf.RoundToInt(Mathf.Ceil(size / (float)Setting.NUMBER_OF_MATCHES_PER_LIBRARY_PAGE));
        int start = page * Setting.NUMBER_OF_MATCHES_PER_LIBRARY_PAGE;
        // The last page is clipped; in the same example page 2 covers matches 40 to 44.
        int end = (page + 1) * Setting.NUMBER_OF_MATCHES_PER_LIBRARY_PAGE;
        if (end > size) 
            end = size;

        for (int i = 0, count = createdItems.Count; i < count; i++)
        {
            createdItems[i].gameObject.SetActive(false);
        }

        // j counts rows on the page from 0, while i is the match number; the row shows i + 1, so
        // its index equals i.
        int j = 0;
        for (int i = start; i < end; i++)
        {
            var gameState = matches[i]["gameState"].AsInt;
            var moveSize = matches[i]["moveSize"].AsInt;

            var solvedLv = Setting.GetSolvedMatchesLv(i);
            LibraryItem lib = this.obtainItem(j, i + 1);
            // A gameState of -1 is passed as a red win.
            lib.SetInfo(gameState == -1, moveSize);
            lib.SetSolveLv(solvedLv);
            lib.Content = this;
            j++;
        }

        Grid.Reposition();
        ScrollView.ResetPosition();

        // The first pooled row is selected so Play works without a click.
        if (createdItems.Count > 0)
        {
            SetSelectedItem(createdItems[0]);
        }
    }

    private void GetMatchDatabaseSizeCallback(JSONNode data)
    {
        loading = false;
        BusyDialog.Hide();

        // A null result leaves the cache unset, so a later call fetches again.
        if (data == null)
            return;

        LibraryCache = data;

        LoadPage(Setting.CurrentLibraryPage);
        // The label is written after LoadPage because maxPage is computed there.
        PageLb.text = (Setting.CurrentLibraryPage + 1) + "/" + maxPage;
    }

    private void GetMatchCallback(JSONNode data)
    {
        Setting.IsOnlineGame = false;
        Setting.IsViewer = false;
        Setting.IsChallenge = true;
        Setting.ChallengeData = data["data"];
        Setting.GameMode = 2; //Editing analysing
        Setting.FastPieceAnimation = true;

        NetworkService service = NetworkService.GetInstance();
        // Leaves the lobby with no callback before switching scenes.
        service.LeaveLobby(null);

        Application.LoadLevel("OfflineGame");
    }
}
