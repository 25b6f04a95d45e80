/// <summary>
/// One line of a friend chat as NetworkService.MessageHistory keeps it: who wrote it and what it
/// says.
/// </summary>
public class ChatMessage
{
    public string SenderId;
    public string Message;

    public ChatMessage(string senderId, string message)
    {
        SenderId = senderId;
        Message = message;
    }
}
