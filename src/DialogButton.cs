/*
 * Component that only holds a button and a label reference.
 */
using UnityEngine;

public class DialogButton : MonoBehaviour {

    public UIButton button;

    public UILabel label;

}
