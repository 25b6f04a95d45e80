/*
 * Shows the player's name, win, lose, draw and score labels, and an avatar picker. InitAvatarList
 * rebuilds the picker with one item per avatar and locks each one whose index needs more score
 * than the stored value, so SetScore must run before it for the locks to be right. Choosing an
 * unlocked avatar updates the shown sprite and Setting.AvatarId. Hide saves settings and sends the
 * avatar to NetworkService, while SaveAvatarSetting writes it to PlayFab user data.
 */
using UnityEngine;
using System.Collections.Generic;
using PlayFab.ClientModels;
using PlayFab;


public class UserInfoTab : MonoBehaviour
{
	public GameObject AvatarPrefab;
	public UILabel Name;
	public UILabel Win;
	public UILabel Lose;
	public UILabel Draw;
	public UILabel Score;
	public UISprite Avatar;
	public UIGrid AvatarsGrid;
	public UIScrollView AvatarsScrollView;
	public InfoPanel InfoPanel;
	private int score;

	private List<AvatarListItem> avatarItems = new List<AvatarListItem> (Setting.NUMBER_OF_AVATAR);

	public void InitAvatarList()
	{
		// Items from an earlier build are destroyed and forgotten before the grid is filled again.
		if (AvatarsGrid.transform.childCount > 0)
		{
			var countItem = avatarItems.Count;
			for (var i = 0; i < countItem; i++)
			{
				Destroy(avatarItems[i].gameObject);
			}
			avatarItems.Clear();
		}
		for (var i = 0; i < Setting.NUMBER_OF_AVATAR; i++)
		{
			GameObject child = NGUITools.AddChild(AvatarsGrid.gameObject, AvatarPrefab);
			var sp = child.GetComponent<UISprite>();
			sp.spriteName = "A" + i;
			var button = child.GetComponent<UIButton>();
			var item = child.GetComponent<AvatarListItem>();
			// Each avatar needs 50 points per index: with score 120, avatars 0, 1 and 2 (0, 50,
			// 100) are open and avatar 3 (150) is locked.
			var isLock = (score < i * 50) ;
			item.SetLock(isLock);
			avatarItems.Add(item);
			// Copies the loop index so each click handler keeps its own avatar number.
			var id = i;
			EventDelegate.Add(button.onClick, ()=>{
				// isLock is captured when the list is built, so a later score change takes effect
				// only after InitAvatarList runs again.
				if (isLock)
				{
					// Doesn't open the info panel again while it is already showing.
					if (!InfoPanel.gameObject.activeInHierarchy)
					{
						InfoPanel.Show(Localization.Get("info"), Localization.Get("unlockMore"), null);
					}
				}
				else
				{
					Avatar.spriteName = sp.spriteName;
					Setting.AvatarId = id;
				}
			});
		}
		AvatarsGrid.Reposition();
		AvatarsScrollView.ResetPosition();
	}

	public void SaveAvatarSetting()
	{
		var request = new UpdateUserDataRequest ();
		request.Data = new Dictionary<string, string>() {
			{"avatar", Setting.AvatarId.ToString()}
		};
		// The write is sent without success or error handlers, so its outcome is not checked.
		PlayFabClientAPI.UpdateUserData (request, null, null);
	}

	public void SetAvatar(int avatarId)
	{
		// Out-of-range ids are pulled into range: -1 becomes 0, and any id past the end becomes
		// the last avatar.
		avatarId = Mathf.Clamp (avatarId, 0, Setting.NUMBER_OF_AVATAR - 1);
		Avatar.spriteName = "A" + avatarId;
		Setting.AvatarId = avatarId;
	}

	public void SetName(string name)
	{
		Name.text = name;
	}

	public void SetWin(int win)
	{
		Win.text = win.ToString();
	}

	public void SetDraw(int draw)
	{
		Draw.text = draw.ToString();
	}

	public void SetLose(int lose)
	{
		Lose.text = lose.ToString();
	}

	public void SetScore(int score)
	{
		// Stored for the lock thresholds of the next InitAvatarList build.
		this.score = score;
		Score.text = score.ToString();
	}

	public void Hide()
	{
		gameObject.SetActive(false);
		Setting.SaveSetting();
		NetworkService.GetInstance().SetUserAvatar(Setting.AvatarId, null);
	}
}
