using UnityEngine;

public class PendingChatItem : MonoBehaviour {

  public string Username;
  public UILabel UsernameLb;
  public UILabel MessageLb;
  public UIButton Button;

  /// <summary>
  /// The lobby entry "*" shows the localized lobby name; any other name is shown as it is.
  /// </summary>
  public void SetName(string name) {
    Username = name;
    if (name == "*") {
      UsernameLb.text = Localization.Get("lobby");
    } else {
      UsernameLb.text = name;
    }
  }

  public void SetMessage(string msg) {
    MessageLb.text = msg;
  }

  public void SetOnclick(EventDelegate.Callback onClick) {
		EventDelegate.Set(Button.onClick, onClick);
	}
}
