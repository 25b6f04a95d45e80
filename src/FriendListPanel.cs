/*
 * Switches the social panel between the friend list and the pending-message list, hiding the chat
 * dialog each time and setting the localized title. Opening a view also starts its data load:
 * online friends, or a cleared and rebuilt pending list.
 */
using UnityEngine;

public class FriendListPanel : MonoBehaviour
{
	public GameObject ChatDialog;
	public GameObject FriendList;
	public GameObject PendingMsgList;
	public FriendList FriendListScript;
	public PendingMessageList PendingMessageListScript;
	public UILabel Title;

	public void OpenFriendList()
	{
		ChatDialog.SetActive(false);
		PendingMsgList.SetActive(false);
		FriendList.SetActive(true);
		FriendListScript.GetOnlineFriend ();
		Title.text = Localization.Get("friendTitle");
	}

	public void OpenPendingMessageList()
	{
		ChatDialog.SetActive(false);
		PendingMsgList.SetActive(true);
		FriendList.SetActive(false);
		PendingMessageListScript.ClearList ();
		PendingMessageListScript.LoadPendingMessageList ();
		Title.text = Localization.Get("pendingMsgTitle");
	}

	/// <summary>
	/// Flips the whole panel's visibility without reloading anything.
	/// </summary>
	public void ToggleActive()
	{
		gameObject.SetActive (!gameObject.activeSelf);
	}
}
