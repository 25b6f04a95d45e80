/*
 * A single row of the friend list: FriendList fills its rank label, name and avatar, then
 * SetOnline shows both action buttons only for online friends and binds their handlers, and
 * HideFight removes the fight button afterwards.
 */
using UnityEngine;

public class FriendItem : MonoBehaviour {
	public UILabel Position;
	public UILabel Name;
	public UIButton FightBtn;
	public UIButton InboxBtn;
	
	public AvatarLoader Avatar;
	
	public void SetPosition(int pos)
	{
		Position.text = pos + string.Empty;
	}
	
	public void SetName(string name)
	{
		Name.text = name;
	}
	
	public void SetAvatar(int id)
	{
		Avatar.SetAvatar(id);
	}
	
	public void SetOnline(bool online, EventDelegate.Callback inboxOnClick, EventDelegate.Callback fightOnClick)
	{
		InboxBtn.gameObject.SetActive(online);
		FightBtn.gameObject.SetActive(online);
		
		EventDelegate.Set(InboxBtn.onClick, inboxOnClick);
		EventDelegate.Set(FightBtn.onClick, fightOnClick);
	}
	
	public void HideFight()
	{
		FightBtn.gameObject.SetActive(false);
	}
}
