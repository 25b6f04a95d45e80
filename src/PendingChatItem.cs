using UnityEngine;

public class PendingChatItem : MonoBehaviour {

  public string Username;
  public UILabel UsernameLb;
  public UILabel MessageLb;
  public UIButton Button;

  /// <summary>
  /// Only the lobby entry "*" sets the label here; any other name leaves UsernameLb unchanged.
  /// </summary>
  public void SetName(string name) {
    Username = name;
    if (name == "*") {
      UsernameLb.text = Localization.Get("lobby");
    }
  }

  public void SetMessage(string msg) {
    MessageLb.text = msg;
  }

  public void SetOnclick(EventDelegate.Callback onClick) {
		EventDelegate.Add(Button.onClick, onClick);
	}
}
