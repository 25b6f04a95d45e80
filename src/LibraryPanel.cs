/*
 * Shows or hides the library panel; showing asks LibraryContent to load, which does nothing once
 * its rows exist.
 */
using UnityEngine;

public class LibraryPanel : MonoBehaviour {
    public LibraryContent Content;

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void Show()
    {
        gameObject.SetActive(true);
        Content.LoadLibrary();
    }
}
