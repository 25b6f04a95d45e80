/*
 * Keeps the main menu in either an online or an offline state and switches panels, buttons and
 * login tabs to match, and starts the Facebook SDK at most once per process. Awake begins Facebook
 * setup and then forces offline mode; because SetOffline and SetOnline act only when the state
 * actually changes, repeated calls are harmless. SetOnline enables the online-only buttons, hides
 * the login form, refreshes friend and avatar data through NetworkService and, outside the editor,
 * makes sure a Bot exists and is running. Opening the login or register tab always drops back to
 * offline.
 */
using UnityEngine;

public class OnlineControl : MonoBehaviour
{
    public UIGrid RightMenuGrid;
    public UIButton NewGameBtn;
    public UIButton OnlineGameBtn;
    public UIButton LeaderboardBtn;
    public UIButton PreferenceBtn;
    public GameObject TabLogin;
    public GameObject TabRegister;
    public GameObject TabInfo;
    public GameObject UserInfoPanel;
    public GameObject LanguagePanel;
    public GameObject GameButtons;
    public GameObject OnlineGamePanel;
    public GameObject LeaderboardPanel;
    public GameObject FriendListPanel;
    public GameObject LibraryPanel;
    public InfoPanel InfoPanel;
    public GameObject FbPageBtn;
    private static Bot bot;
    /// <summary>
    /// Starts true so that the SetOffline call in Awake passes its guard and runs the full offline
    /// setup.
    /// </summary>
    private bool online = true;
    /// <summary>
    /// Static, so it is shared by every instance; it becomes true only once the SDK reports it is
    /// initialized and ActivateApp has been sent.
    /// </summary>
    private static bool FbInited = false;
    /// <summary>
    /// Reference moment for SetOnline, which keeps the Facebook page button hidden until 12 hours
    /// after it.
    /// </summary>
    public static readonly System.DateTime publishDate = System.DateTime.Parse("5-Apr-2016", System.Globalization.CultureInfo.InvariantCulture);

    void Awake()
    {
		InitFB();
        SetOffline();
    }

    /// <summary>
    /// Does nothing once FbInited is set; if the SDK is already up, it activates and marks done
    /// right away, and otherwise it starts FB.Init and leaves the flag to InitCallback.
    /// </summary>
    public static void InitFB()
    {
        if (!FbInited)
        {
            if (!FB.IsInitialized)
            {
                // Initialize the Facebook SDK
                FB.Init(InitCallback, OnHideUnity);
            }
            else
            {
                // Already initialized, signal an app activation App Event
                FB.ActivateApp();
                FbInited = true;
            }
        }
    }

    /// <summary>
    /// Called by FB.Init; on failure the flag stays false, so a later InitFB call tries again.
    /// </summary>
    static void InitCallback()
    {
        if (FB.IsInitialized)
        {
            // Signal an app activation App Event
            FB.ActivateApp();
            FbInited = true;
        }
        else
        {
            Debug.Log("Failed to Initialize the Facebook SDK");
        }
    }

    static void OnHideUnity(bool isGameShown)
    {
    }

    public void OpenTabLogin()
    {
        TabLogin.SetActive(true);
        TabRegister.SetActive(false);
        TabInfo.SetActive(false);
        LanguagePanel.SetActive(true);
        // Has no effect when the menu is already offline.
        SetOffline();
    }

    public void OpenTabRegister()
    {
        TabLogin.SetActive(false);
        TabRegister.SetActive(true);
        TabInfo.SetActive(false);
        LanguagePanel.SetActive(true);
        SetOffline();
    }

    public void OpenTabInfo()
    {
        TabLogin.SetActive(false);
        TabRegister.SetActive(false);
        TabInfo.SetActive(true);
        LanguagePanel.SetActive(false);
    }

    public bool IsOnline()
    {
        return online;
    }

    public void HideLoginForm()
    {
        TabLogin.SetActive(false);
        TabRegister.SetActive(false);
        LanguagePanel.SetActive(false);
    }

    public void SetOffline()
    {
        if (online)
        {
            online = false;
            GameButtons.SetActive(false);
            OnlineGameBtn.isEnabled = false;
            LeaderboardBtn.isEnabled = false;
            // Lays the right-hand menu out again after the button states change.
            RightMenuGrid.Reposition();
            UserInfoPanel.SetActive(false);
            // Keeps this menu object itself visible while the other panels are hidden.
            gameObject.SetActive(true);
            LeaderboardPanel.SetActive(false);
            FriendListPanel.SetActive(false);
            OnlineGamePanel.SetActive(false);
            LibraryPanel.SetActive(false);
            InfoPanel.ForceHide();
            FbPageBtn.SetActive(false);
            // online is already false at this point, so the SetOffline call inside OpenTabLogin
            // returns at once instead of repeating this block.
            OpenTabLogin();
        }
    }

    public void SetOnline()
    {
        if (!online)
        {
            online = true;
            OnlineGameBtn.isEnabled = true;
            LeaderboardBtn.isEnabled = true;
            RightMenuGrid.Reposition();
            GameButtons.SetActive(true);
            UserInfoPanel.SetActive(true);
            // Compares local time with publishDate: 5 hours after it the button stays hidden, 13
            // hours after it the button is shown.
            if ((System.DateTime.Now - publishDate).TotalHours > 12)
            {
                FbPageBtn.SetActive(true);
            }
            else
            {
                FbPageBtn.SetActive(false);
            }
            HideLoginForm();
            NetworkService.GetInstance().RefreshFriendsCache();
            NetworkService.GetInstance().SetUserAvatar(Setting.AvatarId, null);

            // The Bot is static and shared; a running one is kept, and a new one is made only when
            // none exists or the old one has stopped.
            if (! Application.isEditor)
            {
                if (bot == null)
                {
                    bot = new Bot();
                }
                else if (!bot.IsRunning())
                {
                    bot = new Bot();
                }
            }
        }
    }

    /// <summary>
    /// On mobile this opens the page through the Facebook app link, and elsewhere through the web
    /// address.
    /// </summary>
    public void OpenFbPage()
    {
        if (Application.isMobilePlatform)
        {
            // Open FaceBook App
            Application.OpenURL("fb://page/000000000000000");
        }
        else
        {
            Application.OpenURL("https://www.facebook.com/Example-Game-Studio-000000000000000");
        }
    }
}
