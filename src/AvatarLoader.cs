/*
 * Shows an avatar on the UISprite of the same game object, using the sprite named "A" followed by
 * a clamped index. Awake shows the player's own avatar from Setting. The two network methods ask
 * NetworkService for another user's avatar index. When the asynchronous reply succeeds, they store
 * the index in Setting.CurrentOppAvatarId and display it. If that user is in the cached friend
 * list, they also tag that friend with the index.
 */
using UnityEngine;
using PlayFab;
using PlayFab.ClientModels;
using System.Collections.Generic;

public class AvatarLoader : MonoBehaviour {

    UISprite Avatar;
    
    void Awake() {
        SetAvatarFromSetting();
    }

    /// <summary>
    /// Clamps before displaying, so for example -3 shows "A0" and returns 0; the returned value is
    /// the one actually shown.
    /// </summary>
    public int SetAvatar(int id) {
        id = Mathf.Clamp(id, 0, Setting.NUMBER_OF_AVATAR - 1);
        // The sprite component is fetched on the first call and reused afterwards.
        if (Avatar == null) {
            Avatar = gameObject.GetComponent<UISprite>();
        }
        Avatar.spriteName = "A" + id;
        return id;
    }

    public void SetAvatarFromSetting() {
        // Writing the result back replaces an out-of-range stored id with the clamped one.
        Setting.AvatarId = SetAvatar(Setting.AvatarId);
    }

    public void SetAvatarFromUid(string uid) {
        NetworkService ns = NetworkService.GetInstance();
        // A null uid does nothing; otherwise the sprite only changes once the reply arrives.
        if (uid != null) {
            // get avatar from network
            ns.GetUserAvatar(uid, (err, msg, avatarId) => {
                if (!err) {
                    Setting.CurrentOppAvatarId = avatarId;
                    SetAvatar(avatarId);
                    List<FriendInfo> friends = ns.GetFriendCache();
                    // The cache is null until PlayFab has answered; then nobody is tagged.
                    int fLength = friends == null ? 0 : friends.Count;
                    for (int i = 0; i < fLength; i++) {
                        if (friends[i].Username == uid) {
                            List<string> tags = new List<string>();
                            // The friend's tags are set to this single entry, the received avatar
                            // id as decimal text; both callbacks are null, so the outcome is not
                            // observed.
                            tags.Add(Setting.CurrentOppAvatarId + "");
                            PlayFabClientAPI.SetFriendTags(new SetFriendTagsRequest() { FriendPlayFabId = friends[i].FriendPlayFabId, Tags = tags }, null, null);
                            // Only the first friend whose Username matches is tagged.
                            break;
                        }
                    }
                }
            }
            );
        }
    }

    public void SetOppAvatar() {
        NetworkService ns = NetworkService.GetInstance();
        if (ns.oppName != null) {
            // ns.oppName is read again inside the callback, so the friend match uses its value
            // when the reply arrives, not when the request was sent.
            ns.GetUserAvatar(ns.oppName, (err, msg, avatarId) => {
                if (!err) {
                    Setting.CurrentOppAvatarId = avatarId;
                    SetAvatar(avatarId);
                    List<FriendInfo> friends = ns.GetFriendCache();
                    int fLength = friends == null ? 0 : friends.Count;
                    for (int i = 0; i < fLength; i++) {
                        if (friends[i].Username == ns.oppName) {
                            List<string> tags = new List<string>();
                            tags.Add(Setting.CurrentOppAvatarId + "");
                            PlayFabClientAPI.SetFriendTags(new SetFriendTagsRequest() { FriendPlayFabId = friends[i].FriendPlayFabId, Tags = tags }, null, null);
                            break;
                        }
                    }
                }
            }
            );
        }
    }

}
