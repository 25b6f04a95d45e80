/*
 * Chat window for either the lobby (receiver "*") or one friend, chosen by ReceiverUsername.
 * LoadHistory rebuilds the rows from NetworkService's stored lobby or per-friend history, and Send
 * posts the typed text. OnFriendMessage, registered in Start, draws incoming messages for the open
 * conversation. Rows are ChatItem objects: ClearChats parks them in a pool and obtainChatItem
 * reuses pooled rows before instantiating the prefab. After each added row the table is
 * repositioned and its collider is resized to the content height.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ChatDialog : MonoBehaviour
{
    public GameObject ChatItemPrefab;
    public UIInput ChatInputTf;
    public UIPanel ChatPanel;
    public UIScrollView ChatScrollView;
    public UITable ChatHistoryTable;
    public BoxCollider TableBox;
    public UIScrollBar ScrollBar;

    [HideInInspector]
    public string SenderUsername;

    public UIInput ReceiverUsername;
    public InfomationDialog Dialog;

    private List<ChatItem> createdObj = new List<ChatItem>();
    private List<ChatItem> pool = new List<ChatItem>();
    
    void Start()
    {
        NetworkService.GetInstance().OnFriendMessages.Add(OnFriendMessage);
    }

    public void SetTarget(string uid)
    {
        ReceiverUsername.value = uid;
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    void OnFriendMessage(string uid, string msg)
    {
        if (!gameObject.activeSelf) 
            return;
        // Only messages of the open chat (the lobby's or this friend's) are drawn here.
        if (uid != ReceiverUsername.value)
            return;

        // Lobby entries arrive as "sender:text" and are split at the first colon, so
        // "user1:hi:there" gives sender "user1" and text "hi:there".
        if (uid == "*")
        {
            int index = msg.IndexOf(":");
            string sender = msg.Substring(0, index);
            string message = msg.Substring(index + 1);
            AddMessageToHistory(sender, message);
        }
        else
        {
            // A friend message is drawn only while NetworkService still holds pending entries for
            // that uid, and those entries are then removed because the message is now shown.
            Dictionary<string, List<string>> pendingMessage = NetworkService.GetInstance().PendingMessage;
            if (pendingMessage.ContainsKey(uid) && pendingMessage[uid].Count > 0)
            {
                AddMessageToHistory(uid, msg);
                ClearPendingMessage(uid);
            }
        }
    }

    public void Send(string message)
    {
        message = message.Trim();
        if (message.Length > 0)
        {
            string toUId = ReceiverUsername.value;

            if (toUId == "*")
            {
                NetworkService.GetInstance().SendLobbyMessage(message, (bool err, int code) =>
                    {
                        if (err)
                        {
                            Dialog.Hide();
                            Dialog.SetTitle(Localization.Get("error"));
                            Dialog.SetContent(Localization.Get("sendError"));
                            Dialog.Show();
                        }
                        else
                        {
                            // On lobby success the text goes only to the lobby history and no row
                            // is added here, unlike the friend branch.
                            NetworkService.GetInstance().AddUserMessageToLobbyHistory(message);
                            ChatInputTf.value = string.Empty;
                        }
                    }
                );
            }
            else
            {
                NetworkService.GetInstance().SendFriendMessage(toUId, message, (bool err, int code) =>
                    {
                        if (err)
                        {
                            Dialog.Hide();
                            Dialog.SetTitle(Localization.Get("error"));
                            // Code 501 selects the offline text; any other failure uses the
                            // generic send error.
                            Dialog.SetContent(
                                code == 501 ? Localization.Get("sendOffline") : Localization.Get("sendError")
                            );
                            Dialog.Show();
                        }
                        else
                        {
                            // A friend message is drawn at once under SenderUsername and stored in
                            // that friend's history.
                            AddMessageToHistory(SenderUsername, message);
                            NetworkService.GetInstance().AddUserMessageToHistory(toUId, message);
                            ChatInputTf.value = string.Empty;
                        }
                    }
                );
            }
        }
    }

    void ClearPendingMessage(string id)
    {
        NetworkService.GetInstance().PendingMessage.Remove(id);
    }

    public void LoadHistory()
    {
        // Existing rows are recycled first so the loaded history replaces what is shown instead of
        // being appended to it.
        ClearChats();

        string targetId = ReceiverUsername.value;

        if (targetId == "*")
        {
            List<string> lobby = NetworkService.GetInstance().LobbyMessages;
            for (int i = 0, imax = lobby.Count; i < imax; i++)
            {
                int index = lobby[i].IndexOf(":");
                string sender = lobby[i].Substring(0, index);
                string message = lobby[i].Substring(index + 1);
                AddMessageToHistory(sender, message);
            }
        }
        else
        {
            Dictionary<string, List<ChatMessage>> history = NetworkService.GetInstance().MessageHistory;

            if (history.ContainsKey(targetId))
            {
                foreach (ChatMessage cm in history[targetId])
                {
                    AddMessageToHistory(cm.SenderId, cm.Message);
                }
            }

            // The stored history was just drawn, so any pending messages for this friend are
            // discarded.
            ClearPendingMessage(targetId);

        }

    }

    public void ClearChats()
    {
        // Each row is deactivated and detached from the table so the table no longer lays it out,
        // then kept in pool for reuse.
        foreach (ChatItem item in createdObj)
        {
            item.gameObject.SetActive(false);
            item.gameObject.transform.parent = null;
            pool.Add(item);
        }

        createdObj.Clear();
    }

    GameObject obtainChatItem()
    {
        if (pool.Count > 0)
        {
            // Taking from the end of the pool avoids shifting the list; the row is re-parented
            // under the table and reactivated.
            ChatItem cm = pool[pool.Count - 1];
            pool.RemoveAt(pool.Count - 1);
            cm.gameObject.transform.parent = ChatHistoryTable.transform;
            cm.gameObject.SetActive(true);
            return cm.gameObject;
        }
        return NGUITools.AddChild(ChatHistoryTable.gameObject, ChatItemPrefab);
    }

    public void AddMessageToHistory(string name, string message)
    {
        // A row equal in both name and text to the last row is not added again, so consecutive
        // duplicates collapse to one.
        if (createdObj.Count > 0)
        {
            ChatItem last = createdObj[createdObj.Count - 1];
            if (last.Name.text.Equals(name) && last.Message.text.Equals(message))
            {
                return;
            }
        }

        GameObject obj = obtainChatItem();
        ChatItem cm = obj.GetComponent<ChatItem>();
        cm.SetName(name);
        cm.SetMessage(message);

        createdObj.Add(cm);

        ChatHistoryTable.Reposition();
        Bounds b = NGUIMath.CalculateRelativeWidgetBounds(ChatHistoryTable.transform);

        // The collider spans the panel's view width and the table's height, centred at minus half
        // that height; for example, a 300-unit-tall table gives centre y -150.
        TableBox.center = new Vector3(ChatPanel.GetViewSize().x / 2, -b.size.y / 2, 0);
        TableBox.size = new Vector3(ChatPanel.GetViewSize().x, b.size.y, b.size.z);

        // Once the content is taller than the panel, the scroll bar is set to 1 while briefly
        // active and then hidden again.
        if (b.size.y > ChatPanel.height)
        {
            ScrollBar.gameObject.SetActive(true);
            ScrollBar.value = 1;
            ScrollBar.gameObject.SetActive(false);
        }

        ChatPanel.UpdateAnchors();
    }
}
