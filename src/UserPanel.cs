using UnityEngine;

/// <summary>
/// The menu's player panel: name, unread message count and avatar.
/// </summary>
public class UserPanel : MonoBehaviour
{
    public UILabel UserName;
    public UILabel MessageCount;
    public AvatarLoader Avatar;

    public void SetUserName(string name)
    {
        UserName.text = name;
    }

    /// <summary>
    /// The count's object is shown only when something is unread.
    /// </summary>
    public void SetMessageCount(int n)
    {
        MessageCount.text = n.ToString();
        MessageCount.gameObject.SetActive(n > 0);
    }

    /// <summary>
    /// Shows Setting.AvatarId.
    /// </summary>
    public void SetAvatar()
    {
        Avatar.SetAvatarFromSetting();
    }
}
