/*
 * Holds one chat row's name and message labels and sets their text.
 */
using UnityEngine;

public class ChatItem : MonoBehaviour
{
    public UILabel Name;
    public UILabel Message;

    public void SetName(string name)
    {
        Name.text = name;
    }

    public void SetMessage(string message)
    {
        Message.text = message;
    }
}
