/*
 * Shows the list of matches being played right now and lets the player watch one. GetMatchesList
 * hides every pooled row, asks NetworkService for the list, and on success fills rows in server
 * order through getMatchItem, selecting the first one. The selected row is held in currentMatch
 * and switched only through SetSelectedMatch. ViewRoom asks the server for the selected match's
 * data, stores it in Setting as viewer data and loads the game scene.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using SimpleJSON;

public class ActiveMatches : MonoBehaviour {
    public GameObject MatchItemPrefab;
    public UIScrollView ScrollView;
    public UIGrid Grid;
    public InfomationDialog InfoDialog;
    public BusyDialog BusyDialog;
    
    private MatchItem currentMatch;
    /// <summary>
    /// Pool of row objects; rows are hidden, never destroyed, so later refreshes reuse them instead
    /// of instantiating new ones.
    /// </summary>
    private List<GameObject> createdItems = new List<GameObject>(40);

	void Start () {
	
	}

    /// <summary>
    /// Coroutine that waits five seconds and then reloads the list, but only if the panel is still
    /// active in the hierarchy by then.
    /// </summary>
    IEnumerator RefreshList()
    {
        yield return new WaitForSeconds(5);
        if (gameObject.activeInHierarchy)
        {
            //Refresh list
            GetMatchesList();
        }
    }

    /// <summary>
    /// The old row's highlight is cleared before the new one is marked; passing null just clears
    /// the selection.
    /// </summary>
    public void SetSelectedMatch(MatchItem match)
    {
        if (currentMatch != null)
        {
            currentMatch.current = false;
            currentMatch.SetSelected();
        }

        currentMatch = match;

        if (currentMatch != null)
        {
            currentMatch.current = true;
            currentMatch.SetSelected();
        }
    }

    private MatchItem getMatchItem(int i)
    {
        GameObject go = null;

        // A pooled row at slot i is reused only when it exists and is hidden, which GetMatchesList
        // ensures by hiding all rows first; otherwise a new row is appended. For example, with 3
        // pooled rows and 5 matches, rows for i = 3 and 4 are created.
        if (i < createdItems.Count && !createdItems[i].activeSelf)
        {
            go = createdItems[i];
            go.SetActive(true);
        }
        else
        {
            go = NGUITools.AddChild(this.Grid.gameObject, MatchItemPrefab);
            createdItems.Add(go);
        }

        MatchItem mi = go.GetComponent<MatchItem>();
        mi.ActiveMatches = this;
        // Shown positions are 1-based, so the first match reads 1.
        mi.SetPos(i + 1);

        return mi;
    }

    public void GetMatchesList()
    {
        BusyDialog.Show(30);
        //Hide all list items first
        SetSelectedMatch(null);
        for (int i = 0, count = createdItems.Count; i < count; i++)
        {
            createdItems[i].SetActive(false);
        }

        NetworkService.GetInstance().GetListOfMatch((err, arr) =>
        {
            BusyDialog.Hide();
            if (!err)
            {
                for (int i = 0; i < arr.Count; i++)
                {
                    var item = arr[i];
                    JSONNode uid1 = item["uid1"];
                    JSONNode uid2 = item["uid2"];

                    MatchItem mi = getMatchItem(i);
                    mi.SetContent((string)uid1, (string)uid2);

                    // The first match is selected so ViewRoom has a target without a click.
                    if (i == 0)
                        SetSelectedMatch(mi);
                }

                // Repositioning runs once after all rows are filled, then the scroll view jumps
                // back to the top.
                Grid.Reposition();
                ScrollView.ResetPosition();
            }
            else
            {
                InfoDialog.Hide();
                InfoDialog.SetTitle(Localization.Get("error"));
                InfoDialog.SetContent(Localization.Get("matchListError"));
                InfoDialog.Show();
            }
        });
    }

    public void ViewRoom()
    {
        if (currentMatch != null)
        {
            BusyDialog.Show(30);
            // The match is requested by the first player's uid.
            NetworkService.GetInstance().ViewMatch(currentMatch.uid1, (err, data) =>
            {
                if (!err)
                {
                    //Always in online mode
                    Setting.IsOnlineGame = true;
                    Setting.IsViewer = true;
                    Setting.ViewerData = data;                    
                    Application.LoadLevel("OfflineGame");
                }
                else
                {
                    InfoDialog.Hide();
                    InfoDialog.SetTitle(Localization.Get("error"));
                    InfoDialog.SetContent(Localization.Get("viewMatchError"));
                    InfoDialog.Show();
                }
                // On success the scene load is requested before the busy dialog is hidden.
                BusyDialog.Hide();
            });
        }
    }
}
