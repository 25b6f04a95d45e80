/*
 * Registers builders for the Menu and OfflineGame scenes, creating every object in code and wiring
 * the game scripts' fields and click callbacks the way a saved scene would. Each builder first
 * calls Begin, which forgets the previous roots and destroys the previous prefab templates. Obj
 * records each parentless object in roots, so All can walk every object, active or not, parents
 * before children. Find, FindActive and PathOf rely on that walk, which is how commands reach
 * hidden panels. Templates made by Prefab are not in roots, so those searches never see them; only
 * their copies are found.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    // Builds the game's two scenes, "Menu" and "OfflineGame", as the engine would load them, and
    // keeps the built objects (shown or hidden) so commands can find hidden panels.
    public static class Scenes
    {
        /// <summary>
        /// Parentless objects in creation order; children are reached through their transforms.
        /// Cleared by Begin.
        /// </summary>
        private static readonly List<GameObject> roots = new List<GameObject>();
        /// <summary>
        /// Templates made by Prefab, destroyed by the next Begin.
        /// </summary>
        private static readonly List<GameObject> prefabs = new List<GameObject>();

        public static void Register()
        {
            // Host calls the builder registered under a scene's name when that scene is loaded.
            Host.RegisterScene("Menu", BuildMenu);
            Host.RegisterScene("OfflineGame", BuildOfflineGame);
        }

        // Every object of the scene, shown or hidden, parents before children, in scene order.
        public static List<GameObject> All()
        {
            // Built fresh on each call, so it reflects objects added or reparented since the
            // build.
            List<GameObject> all = new List<GameObject>();
            foreach (GameObject root in roots)
            {
                Collect(root, all);
            }
            return all;
        }

        // The scene's component of type name T: an active one first, else a hidden one.
        public static T Find<T>() where T : Component
        {
            // Goes through the name lookup, so a missing component gives null.
            return (T)Find(typeof(T).Name);
        }

        // By the script's class name, e.g. "Login"; null when the scene has none.
        public static Component Find(string typeName)
        {
            Type type = null;
            // Searches two assemblies, the game scripts' (Login's) and the UI library's
            // (UIButton's), for a Component subclass with this exact, case-sensitive simple name.
            // If several share the name, the last one found is used.
            foreach (Assembly assembly in new Assembly[] { typeof(Login).Assembly, typeof(UIButton).Assembly })
            {
                foreach (Type t in assembly.GetTypes())
                {
                    if (t.Name == typeName && typeof(Component).IsAssignableFrom(t))
                    {
                        type = t;
                    }
                }
            }
            if (type == null)
            {
                return null;
            }
            // GetComponent<T>() made for a type known only at run time; the empty parameter list
            // picks the generic, parameterless overload.
            MethodInfo get = typeof(GameObject).GetMethod("GetComponent", Type.EmptyTypes).MakeGenericMethod(type);
            Component hidden = null;
            foreach (GameObject go in All())
            {
                Component c = (Component)get.Invoke(go, null);
                // The comparison uses UnityEngine.Object's equality, so a missing component
                // compares equal to null.
                if (c == null)
                {
                    continue;
                }
                // The first active holder in All order wins at once; otherwise the first hidden
                // one seen is returned.
                if (go.activeInHierarchy)
                {
                    return c;
                }
                if (hidden == null)
                {
                    hidden = c;
                }
            }
            return hidden;
        }

        // The n-th (from 1) active object named name, or "Parent/Name" as show writes it; a copy
        // made from a prefab answers to the prefab's name too.
        public static GameObject FindActive(string name, int n)
        {
            foreach (GameObject go in All())
            {
                // --n runs only when the object is active and its name matches, so n counts
                // matches. For example, with two shown "Title" labels, n = 2 returns the later one
                // in All order.
                if (go.activeInHierarchy && (NameOf(go) == name || PathOf(go) == name) && --n == 0)
                {
                    return go;
                }
            }
            return null;
        }

        /// <summary>
        /// Goes up one level only: the Title under GameSettingDialog gives
        /// "GameSettingDialog/Title", however deep the parent itself is. Both parts have "(Clone)"
        /// removed.
        /// </summary>
        public static string PathOf(GameObject go)
        {
            Transform parent = go.transform.parent;
            return parent == null ? NameOf(go) : NameOf(parent.gameObject) + "/" + NameOf(go);
        }

        public static string NameOf(GameObject go)
        {
            // "(Clone)" is seven characters, so a copy named "Piece(Clone)" answers to "Piece",
            // the name of the template it was copied from.
            return go.name.EndsWith("(Clone)") ? go.name.Substring(0, go.name.Length - 7) : go.name;
        }

        /// <summary>
        /// Pre-order, depth-first: the object, then each child subtree in sibling order. Objects
        /// that compare equal to null are skipped with their subtrees.
        /// </summary>
        private static void Collect(GameObject go, List<GameObject> all)
        {
            if (go == null)
            {
                return;
            }
            all.Add(go);
            for (int i = 0; i < go.transform.childCount; i++)
            {
                Collect(go.transform.GetChild(i).gameObject, all);
            }
        }

        /// <summary>
        /// Runs before a scene is built, so searches see only the new scene's roots and no old
        /// template lingers.
        /// </summary>
        private static void Begin()
        {
            roots.Clear();
            foreach (GameObject p in prefabs)
            {
                Object.Destroy(p);
            }
            prefabs.Clear();
        }

        // ---- the menu ----

        private static void BuildMenu()
        {
            // Begin must come first; the objects made below are added to roots as they are
            // created.
            Begin();
            // One info dialog and one busy dialog serve every script in the menu. Only the menu's
            // busy dialog gets a Splash child.
            InfomationDialog info = InfoDialog();
            BusyDialog busy = Busy(true);

            GameObject loginGo = Obj("Login", null);
            Login login = loginGo.AddComponent<Login>();
            loginGo.AddComponent<StartAppBackPlugin>();
            login.InfoDialog = info;
            login.BusyDialog = busy;
            // Made hidden and stored on Login.
            login.InputEater = Obj("InputEater", null, false);

            GameObject controlGo = Obj("OnlineControl", null);
            OnlineControl control = controlGo.AddComponent<OnlineControl>();
            login.OnlineOnOff = control;

            GameObject settings = Obj("GameSettingDialog", null, false);
            login.GameSettingDialog = settings;
            Label("Title", settings, "New game");
            // Toggle groups keep each choice set separate. In NGUI, toggles sharing a non-zero
            // group act as radio buttons. This scene uses 1 for side, 2 for difficulty, 3 for
            // sound, 4 for language in Preferences, 5 for board, 6 for piece set, 7 for the
            // language panel and 8 for library difficulty.
            login.PlayRedToggle = Toggle("PlayRedToggle", settings, 1, null);
            login.PlayBlackToggle = Toggle("PlayBlackToggle", settings, 1, null);
            login.Play2PToggle = Toggle("Play2PToggle", settings, 1, null);
            login.EasyToggle = Toggle("EasyToggle", settings, 2, null);
            login.MediumToggle = Toggle("MediumToggle", settings, 2, null);
            login.HardToggle = Toggle("HardToggle", settings, 2, null);
            Button("PlayBtn", settings, login.NewGameClick);
            Button("CloseSettingsBtn", settings, login.OpenNewGameDialog);

            // The right menu.
            GameObject menu = Obj("RightMenuGrid", controlGo);
            control.RightMenuGrid = menu.AddComponent<UIGrid>();
            control.NewGameBtn = Button("NewGameBtn", menu, login.OpenNewGameDialog);
            control.OnlineGameBtn = Button("OnlineGameBtn", menu, login.OnlineGameClick);
            // The label is a child of the online button, and its text comes from Localization when
            // the scene is built.
            login.OnlineBtnLabel = Label("OnlineBtnLabel", control.OnlineGameBtn.gameObject, Localization.Get("onlineGame"));
            LeaderboardPanel leaderboardPanel = null;
            // leaderboardPanel is still null here and is assigned further down. The lambda reads
            // the variable when clicked, so it reaches the panel built later in this method.
            control.LeaderboardBtn = Button("LeaderboardBtn", menu, () => leaderboardPanel.ToggleActive());
            control.PreferenceBtn = Button("PreferenceBtn", menu, login.PreferenceClick);

            // Log-in, register and player tabs.
            control.TabLogin = Obj("TabLogin", controlGo);
            Label("Title", control.TabLogin, "Log in");
            Button("RegisterTabBtn", control.TabLogin, control.OpenTabRegister);
            Button("FacebookLoginBtn", control.TabLogin, login.FacebookLogin);
            control.TabRegister = Obj("TabRegister", controlGo, false);
            Label("Title", control.TabRegister, "Register");
            Button("LoginTabBtn", control.TabRegister, control.OpenTabLogin);

            control.TabInfo = Obj("TabInfo", controlGo, false);
            // The info tab starts hidden, with empty labels that its UserInfoTab script fills.
            UserInfoTab tab = control.TabInfo.AddComponent<UserInfoTab>();
            login.UserInfo = tab;
            tab.Name = Label("Name", control.TabInfo, "");
            tab.Win = Label("Win", control.TabInfo, "");
            tab.Draw = Label("Draw", control.TabInfo, "");
            tab.Lose = Label("Lose", control.TabInfo, "");
            tab.Score = Label("Score", control.TabInfo, "");
            tab.Avatar = Sprite("Avatar", control.TabInfo);
            GameObject avatars = Obj("AvatarsScrollView", control.TabInfo);
            tab.AvatarsScrollView = avatars.AddComponent<UIScrollView>();
            // The avatar grid wraps at 4 per line; the other grids here get 0.
            tab.AvatarsGrid = Grid("AvatarsGrid", avatars, 4);
            tab.AvatarPrefab = AvatarPrefab();
            Button("CloseInfoBtn", control.TabInfo, () =>
            {
                // The avatar choice is saved before the tab hides.
                tab.SaveAvatarSetting();
                tab.Hide();
            });

            GameObject language = Obj("LanguagePanel", controlGo);
            control.LanguagePanel = language;
            LanguagePanel languagePanel = language.AddComponent<LanguagePanel>();
            languagePanel.English = Toggle("English", language, 7, () => languagePanel.OnToggleLanguage());
            languagePanel.Vietnamese = Toggle("Vietnamese", language, 7, () => languagePanel.OnToggleLanguage());

            // Shown while online.
            OnlineGameDialog onlineDialog = null;
            control.GameButtons = Obj("GameButtons", controlGo, false);
            // onlineDialog is also assigned below and captured by variable. This button and
            // CloseOnlineBtn toggle both the online panel and Login.
            Button("OnlineGamePanelBtn", control.GameButtons, () =>
            {
                onlineDialog.ToggleActive();
                login.ToggleActive();
            });
            Button("FriendListBtn", control.GameButtons, login.OpenFriendList);
            Button("PendingListBtn", control.GameButtons, login.OpenPendingList);
            Button("LibraryBtn", control.GameButtons, login.OpenLibrary);

            control.UserInfoPanel = Obj("UserInfoPanel", controlGo, false);
            UserPanel userPanel = control.UserInfoPanel.AddComponent<UserPanel>();
            login.UserPanel = userPanel;
            userPanel.UserName = Label("UserName", control.UserInfoPanel, "");
            userPanel.MessageCount = Label("MessageCount", control.UserInfoPanel, "");
            GameObject userAvatar = Obj("Avatar", control.UserInfoPanel);
            userAvatar.AddComponent<UISprite>();
            userPanel.Avatar = userAvatar.AddComponent<AvatarLoader>();
            // The user panel's avatar is itself clickable and opens the info tab.
            EventDelegate.Add(userAvatar.AddComponent<UIButton>().onClick, control.OpenTabInfo);
            Button("LogoutBtn", control.UserInfoPanel, () =>
            {
                // Logs out, then clears the login data, then shows the log-in tab.
                login.Logout();
                login.ClearLoginData();
                control.OpenTabLogin();
            });
            control.FbPageBtn = Button("FbPageBtn", controlGo, control.OpenFbPage).gameObject;

            // Preferences.
            GameObject prefGo = Obj("Preference", null, false);
            login.Preference = prefGo;
            Preference pref = prefGo.AddComponent<Preference>();
            Label("Title", prefGo, "Preferences");
            // Each pair or trio of preference toggles shares a group and calls the same handler on
            // any change.
            pref.SoundOn = Toggle("SoundOn", prefGo, 3, () => pref.OnToggleSound());
            pref.SoundOff = Toggle("SoundOff", prefGo, 3, () => pref.OnToggleSound());
            pref.English = Toggle("English", prefGo, 4, () => pref.OnToggleLanguage());
            pref.Vietnamese = Toggle("Vietnamese", prefGo, 4, () => pref.OnToggleLanguage());
            pref.Board1 = Toggle("Board1", prefGo, 5, () => pref.OnToggleBoard());
            pref.Board2 = Toggle("Board2", prefGo, 5, () => pref.OnToggleBoard());
            pref.Board3 = Toggle("Board3", prefGo, 5, () => pref.OnToggleBoard());
            pref.Piece1 = Toggle("Piece1", prefGo, 6, () => pref.OnTogglePiece());
            pref.Piece2 = Toggle("Piece2", prefGo, 6, () => pref.OnTogglePiece());
            pref.Piece3 = Toggle("Piece3", prefGo, 6, () => pref.OnTogglePiece());
            // Board2 and Piece2 unlock at a score of 50, Board3 and Piece3 at 100; Board1 and
            // Piece1 get no lock.
            Lock(pref.Board2, 50);
            Lock(pref.Board3, 100);
            Lock(pref.Piece2, 50);
            Lock(pref.Piece3, 100);
            Button("ClosePreferenceBtn", prefGo, pref.Hide);

            // Online game: rooms, finding an opponent, matches to watch.
            GameObject onlineGo = Obj("OnlineGamePanel", null, false);
            control.OnlineGamePanel = onlineGo;
            // OnlineGameDialog and ActiveMatches sit on the same hidden panel and share the
            // scene's busy and info dialogs.
            onlineDialog = onlineGo.AddComponent<OnlineGameDialog>();
            login.OnlineGameDialog = onlineDialog;
            Label("Title", onlineGo, "Play online");
            onlineDialog.RoomIdLb = Label("RoomIdLb", onlineGo, "");
            onlineDialog.BusyDialog = busy;
            onlineDialog.InfoDialog = info;
            onlineDialog.Login = login;
            Button("FindOpponentBtn", onlineGo, onlineDialog.DoFindOpponent);
            Button("CreateRoomBtn", onlineGo, onlineDialog.CreateRoomId);
            Button("InviteFbBtn", onlineGo, onlineDialog.InviteFBFriends);
            ActiveMatches matches = onlineGo.AddComponent<ActiveMatches>();
            matches.InfoDialog = info;
            matches.BusyDialog = busy;
            GameObject matchesView = Obj("MatchesScrollView", onlineGo);
            matches.ScrollView = matchesView.AddComponent<UIScrollView>();
            matches.Grid = Grid("MatchesGrid", matchesView, 0);
            matches.MatchItemPrefab = MatchItemPrefab();
            Button("RefreshMatchesBtn", onlineGo, matches.GetMatchesList);
            Button("ViewMatchBtn", onlineGo, matches.ViewRoom);
            Button("CloseOnlineBtn", onlineGo, () =>
            {
                onlineDialog.ToggleActive();
                login.ToggleActive();
            });

            // Leaderboard.
            GameObject boardGo = Obj("LeaderboardPanel", null, false);
            control.LeaderboardPanel = boardGo;
            // LeaderboardPanel and Leaderboard share one object; the panel is given the
            // Leaderboard to drive.
            leaderboardPanel = boardGo.AddComponent<LeaderboardPanel>();
            Leaderboard leaderboard = boardGo.AddComponent<Leaderboard>();
            leaderboardPanel.Leaderboard = leaderboard;
            Label("Title", boardGo, "Leaderboard");
            leaderboard.BusyDialog = busy;
            leaderboard.LeaderboardItemPrefab = LeaderboardItemPrefab();
            GameObject top = Obj("TopPlayersScrollView", boardGo);
            leaderboard.TopPlayersScrollView = top.AddComponent<UIScrollView>();
            leaderboard.TopPlayersGrid = Grid("TopPlayersGrid", top, 0);
            GameObject around = Obj("YourPositionScrollView", boardGo);
            leaderboard.YourPositionScrollView = around.AddComponent<UIScrollView>();
            leaderboard.YourPositionGrid = Grid("YourPositionGrid", around, 0);
            Button("TopPlayersBtn", boardGo, leaderboard.TopPlayerClick);
            Button("YourPositionBtn", boardGo, leaderboard.YourPositionClick);
            Button("CloseLeaderboardBtn", boardGo, leaderboardPanel.ToggleActive);

            // Friends, messages and chat.
            GameObject friendsGo = Obj("FriendListPanel", null, false);
            control.FriendListPanel = friendsGo;
            FriendListPanel friendPanel = friendsGo.AddComponent<FriendListPanel>();
            login.FriendList = friendPanel;
            friendPanel.Title = Label("Title", friendsGo, "");
            // The friend list and the pending-message list start hidden under the panel.
            // FriendListPanel holds each both as an object and as its script.
            friendPanel.FriendList = Obj("FriendList", friendsGo, false);
            FriendList friendList = friendPanel.FriendList.AddComponent<FriendList>();
            friendPanel.FriendListScript = friendList;
            friendList.BusyDialog = busy;
            friendList.InfoDialog = info;
            friendList.FriendItemPrefab = FriendItemPrefab();
            GameObject friendsView = Obj("FriendsScrollView", friendPanel.FriendList);
            friendList.FriendsScrollView = friendsView.AddComponent<UIScrollView>();
            friendList.FriendsGrid = Grid("FriendsGrid", friendsView, 0);
            friendPanel.PendingMsgList = Obj("PendingMsgList", friendsGo, false);
            PendingMessageList pending = friendPanel.PendingMsgList.AddComponent<PendingMessageList>();
            friendPanel.PendingMessageListScript = pending;
            pending.PendingChatItemPrefab = PendingChatItemPrefab();
            GameObject pendingView = Obj("PendingMsgScrollView", friendPanel.PendingMsgList);
            pending.PendingMsgScrollView = pendingView.AddComponent<UIScrollView>();
            pending.PendingMsgGrid = Grid("PendingMsgGrid", pendingView, 0);
            // One ChatDialog, parented under the friends panel, serves the panel (as an object)
            // and both lists (as the component).
            ChatDialog chat = Chat(friendsGo, info);
            friendPanel.ChatDialog = chat.gameObject;
            friendList.ChatDialog = chat;
            pending.ChatDialog = chat;
            Button("CloseFriendsBtn", friendsGo, () =>
            {
                friendPanel.ToggleActive();
                login.ToggleActive();
            });

            // The puzzle library.
            GameObject libraryGo = Obj("LibraryPanel", null, false);
            control.LibraryPanel = libraryGo;
            LibraryPanel libraryPanel = libraryGo.AddComponent<LibraryPanel>();
            login.LibraryList = libraryPanel;
            LibraryContent content = libraryGo.AddComponent<LibraryContent>();
            libraryPanel.Content = content;
            Label("Title", libraryGo, "Library");
            content.PageLb = Label("PageLb", libraryGo, "");
            content.InfoDialog = info;
            content.BusyDialog = busy;
            content.ItemPrefab = LibraryItemPrefab();
            GameObject libraryView = Obj("LibraryScrollView", libraryGo);
            content.ScrollView = libraryView.AddComponent<UIScrollView>();
            content.Grid = Grid("LibraryGrid", libraryView, 0);
            Button("PrevPageBtn", libraryGo, content.PrevPage);
            Button("NextPageBtn", libraryGo, content.NextPage);
            Button("OptionBtn", libraryGo, content.ShowOption);
            Button("CloseLibraryBtn", libraryGo, () =>
            {
                libraryPanel.Hide();
                login.ToggleActive();
            });
            // The library's option dialog is a hidden child of the library panel, so hiding the
            // panel hides it too.
            GameObject optionGo = Obj("LibraryOption", libraryGo, false);
            LibraryOption option = optionGo.AddComponent<LibraryOption>();
            content.OptionDialog = option;
            option.Info = Label("Info", optionGo, "");
            option.Easy = Toggle("Easy", optionGo, 8, () =>
            {
                // onChange also fires when a toggle turns off. Checking value runs only the
                // handler of the toggle that was switched on.
                if (option.Easy.value)
                {
                    option.EasyClick();
                }
            });
            option.Medium = Toggle("Medium", optionGo, 8, () =>
            {
                if (option.Medium.value)
                {
                    option.MediumClick();
                }
            });
            option.Hard = Toggle("Hard", optionGo, 8, () =>
            {
                if (option.Hard.value)
                {
                    option.HardClick();
                }
            });
            Button("PlayChallengeBtn", optionGo, content.Play);
            Button("CloseOptionBtn", optionGo, option.Hide);

            // Notices and waiting.
            GameObject infoPanelGo = Obj("InfoPanel", null, false);
            // One InfoPanel serves both OnlineControl and the info tab.
            InfoPanel infoPanel = infoPanelGo.AddComponent<InfoPanel>();
            infoPanel.Title = Label("Title", infoPanelGo, "");
            infoPanel.Message = Label("Message", infoPanelGo, "");
            infoPanel.Bg = infoPanelGo.AddComponent<UISprite>();
            control.InfoPanel = infoPanel;
            tab.InfoPanel = infoPanel;

            GameObject findGo = Obj("FindOppBusyDialog", null, false);
            // Built like Busy, but with a localized title and a cancel button that stops the
            // opponent search.
            FindOppBusyDialog find = findGo.AddComponent<FindOppBusyDialog>();
            find.TitleLb = Label("TitleLb", findGo, Localization.Get("finding"));
            find.BusyBg = Obj("BusyBg", findGo);
            find.IndicatorRotation = Tween<TweenRotation>(find.BusyBg);
            find.IndicatorPosition = Tween<TweenPosition>(find.BusyBg);
            Button("CancelFindBtn", findGo, onlineDialog.CancelFindOpponent);
            onlineDialog.FindOppDialog = find;
        }

        // ---- the game ----

        private static void BuildOfflineGame()
        {
            // Begin drops the menu's roots and templates, so searches now see only this scene.
            Begin();
            InfomationDialog info = InfoDialog();
            // The game scene's busy dialog has no splash.
            BusyDialog busy = Busy(false);

            GameObject containerGo = Obj("GameContainer", null);
            GameContainer container = containerGo.AddComponent<GameContainer>();
            container.InfoDialog = info;

            // The board: its corners span 720 x 810, nine files and ten ranks 90 apart.
            GameObject boardGo = Obj("Board", containerGo);
            boardGo.tag = "Board";
            Board board = boardGo.AddComponent<Board>();
            // The board object also carries its own UITexture of 746 by 838.
            boardGo.AddComponent<UITexture>().SetDimensions(746, 838);
            container.board = board;
            board.GameContainer = container;
            board.InfoDialog = info;
            board.BoardTexture = Obj("BoardTexture", boardGo).AddComponent<UITexture>();
            // Corners lie at plus or minus 360 across and plus or minus 405 up, around the board's
            // centre.
            board.TopLeft = Corner("TopLeft", boardGo, -360f, 405f);
            board.TopRight = Corner("TopRight", boardGo, 360f, 405f);
            board.BottomLeft = Corner("BottomLeft", boardGo, -360f, -405f);
            board.BottomRight = Corner("BottomRight", boardGo, 360f, -405f);
            board.SelectFrom = Sprite("SelectFrom", boardGo).gameObject;
            board.SelectTo = Sprite("SelectTo", boardGo).gameObject;
            board.SelectedMark = Sprite("SelectedMark", boardGo).gameObject;
            board.InCheckSound = boardGo.AddComponent<AudioSource>();
            // Templates the board copies for pieces and move points. Their copies end in
            // "(Clone)", which NameOf strips.
            board.PiecePrototype = PiecePrefab();
            board.PossibleMovePrefab = MovePointPrefab();

            GameOnlineControl control = Obj("GameOnlineControl", null).AddComponent<GameOnlineControl>();
            board.OnlineControl = control;
            control.BusyDialog = busy;
            control.InfoDialog = info;

            // Here the chat dialog is parentless, unlike the menu's, which sits under the friends
            // panel.
            ChatDialog chat = Chat(null, info);
            container.ChatDialog = chat;

            ChatPopUp popUp = Obj("ChatPopUp", null).AddComponent<ChatPopUp>();
            popUp.ChatDialog = chat;
            popUp.InfoDialog = info;
            popUp.OnlineControl = control;
            // Both chat pop-up labels start hidden.
            popUp.LeftChatPopUp = Label("LeftChatPopUp", popUp.gameObject, "", false);
            popUp.RightChatPopUp = Label("RightChatPopUp", popUp.gameObject, "", false);

            // The players: the left one is this player.
            board.LeftProfile = Profile("LeftProfile", containerGo, true, control, popUp);
            board.RightProfile = Profile("RightProfile", containerGo, false, control, popUp);

            // The pull-down top panel with the game's buttons.
            GameObject pullGo = Obj("PullButton", control.gameObject);
            PullButton pull = pullGo.AddComponent<PullButton>();
            GameObject topPanel = Obj("TopPanel", pullGo);
            pull.TopPanel = topPanel.AddComponent<UITexture>();
            pull.Tween = Tween<TweenPosition>(topPanel);
            // The pull tween reports its end to PullButton.OnTweenEnd.
            EventDelegate.Add(pull.Tween.onFinished, pull.OnTweenEnd);
            pull.PullBtn = Button("PullBtn", pullGo, pull.Toggle);
            GameObject topGrid = Obj("TopGrid", topPanel);
            control.TopGrid = topGrid.AddComponent<UIGrid>();
            GameObject newGame = Button("NewMatchBtn", topGrid, container.ReMatch).gameObject;
            // control.NewGameBtn holds the label under NewMatchBtn, not the button itself.
            control.NewGameBtn = Label("NewGameBtn", newGame, "");
            control.UndoBtn = Button("UndoBtn", topGrid, container.Undo).gameObject;
            control.RedoBtn = Button("RedoBtn", topGrid, container.Redo).gameObject;
            Button("RotateBoardBtn", topGrid, container.RotateBoard);
            Button("RotateRedBtn", topGrid, container.RotateRed);
            Button("RotateBlackBtn", topGrid, container.RotateBlack);
            Button("QuitBtn", topGrid, container.ToMenu);
            control.FbShareBtn = Button("FbShareBtn", topGrid, control.TakeAndShareScreenShot).gameObject;

            // The claim menu (online).
            GameObject menuGo = Obj("OnlineMenu", control.gameObject);
            MenuButton menu = menuGo.AddComponent<MenuButton>();
            // The claim menu object has its own UIButton, which toggles the menu.
            EventDelegate.Add(menuGo.AddComponent<UIButton>().onClick, menu.Toggle);
            control.OnlineMenu = menu;
            GameObject bg = Obj("Bg", menuGo);
            menu.Bg = bg.AddComponent<UISprite>();
            menu.MenuScale = Tween<TweenScale>(bg);
            // The claim menu's scale tween reports its end to MenuButton.OnTweenEnd.
            EventDelegate.Add(menu.MenuScale.onFinished, menu.OnTweenEnd);
            GameObject gridGo = Obj("ClaimGrid", bg);
            menu.Grid = gridGo.AddComponent<UIGrid>();
            ClaimGrid claims = gridGo.AddComponent<ClaimGrid>();
            claims.Grid = menu.Grid;
            claims.LeftMenu = menu.Bg;
            // Each claim button is a ButtonResizer with a sprite and label. The online control
            // keeps each one's object so it can show or hide it.
            claims.ClaimWin = ClaimButton("ClaimWinBtn", gridGo, "Claim win", container.ClaimWin);
            claims.ClaimDraw = ClaimButton("ClaimDrawBtn", gridGo, "Claim draw", container.ClaimDraw);
            claims.ClaimLose = ClaimButton("ClaimLoseBtn", gridGo, "Give up", container.ClaimLose);
            control.ClaimWinBtn = claims.ClaimWin.gameObject;
            control.ClaimDrawBtn = claims.ClaimDraw.gameObject;
            control.ClaimLoseBtn = claims.ClaimLose.gameObject;

            control.ChallengePanelInfo = Obj("ChallengePanelInfo", control.gameObject);
            control.ChallengeInfoLb = Label("ChallengeInfoLb", control.ChallengePanelInfo, "");

            // The end of a game.
            GameObject overGo = Obj("GameOverDialog", null, false);
            GameOverDialog over = overGo.AddComponent<GameOverDialog>();
            board.GameOverDialog = over;
            over.Title = Label("Title", overGo, "Game over");
            over.Content = Label("Content", overGo, "");
            GameObject effectGo = Obj("WinEffect", overGo);
            over.WinEffect = effectGo.AddComponent<WinEffect>();
            over.WinEffect.WinPiece = Sprite("WinPiece", effectGo);
            over.WinEffect.TweenRotation = Tween<TweenRotation>(over.WinEffect.WinPiece.gameObject);
            // The win piece's rotation tween targets a full 360-degree turn about z.
            over.WinEffect.TweenRotation.to = new Vector3(0f, 0f, 360f);
            over.WinSound = overGo.AddComponent<AudioSource>();
            over.DrawSound = overGo.AddComponent<AudioSource>();
            over.LoseSound = overGo.AddComponent<AudioSource>();
            over.OkBtn = Button("OkBtn", overGo, over.CloseDialog).gameObject;
            // RematchBtn calls Board.ReMatch, while the top panel's NewMatchBtn calls
            // GameContainer.ReMatch.
            over.RematchBtn = Button("RematchBtn", overGo, board.ReMatch).gameObject;
        }

        // ---- parts used by both scenes ----

        private static InfomationDialog InfoDialog()
        {
            // Both scenes build this dialog the same way, hidden, with three hidden buttons
            // Button1 to Button3 for the script to show as needed.
            GameObject go = Obj("InfoDialog", null, false);
            InfomationDialog dialog = go.AddComponent<InfomationDialog>();
            dialog.Title = Label("Title", go, "");
            dialog.Content = Label("Content", go, "");
            GameObject grid = Obj("ButtonsGrid", go);
            dialog.ButtonsGrid = grid.AddComponent<UIGrid>();
            for (int i = 1; i <= 3; i++)
            {
                GameObject b = Obj("Button" + i, grid, false);
                DialogButton button = b.AddComponent<DialogButton>();
                button.button = b.AddComponent<UIButton>();
                // Every button's label is named "Label", so a click by name needs the path, such
                // as "Button2/Label".
                button.label = Label("Label", b, "");
            }
            return dialog;
        }

        private static BusyDialog Busy(bool splash)
        {
            GameObject go = Obj("BusyDialog", null, false);
            BusyDialog busy = go.AddComponent<BusyDialog>();
            busy.TitleLb = Label("TitleLb", go, "");
            busy.BusyBg = Obj("BusyBg", go);
            busy.IndicatorRotation = Tween<TweenRotation>(busy.BusyBg);
            busy.IndicatorPosition = Tween<TweenPosition>(busy.BusyBg);
            if (splash)
            {
                // Only the menu's busy dialog gets the hidden Splash child.
                busy.Splash = Obj("Splash", go, false);
            }
            return busy;
        }

        private static ChatDialog Chat(GameObject parent, InfomationDialog info)
        {
            // Hidden at build time, under parent, or at the root when parent is null.
            GameObject go = Obj("ChatDialog", parent, false);
            ChatDialog chat = go.AddComponent<ChatDialog>();
            chat.Dialog = info;
            chat.ReceiverUsername = Obj("ReceiverUsername", go).AddComponent<UIInput>();
            chat.ChatInputTf = Obj("ChatInputTf", go).AddComponent<UIInput>();
            GameObject panel = Obj("ChatPanel", go);
            chat.ChatPanel = panel.AddComponent<UIPanel>();
            chat.ChatScrollView = panel.AddComponent<UIScrollView>();
            GameObject table = Obj("ChatHistoryTable", panel);
            chat.ChatHistoryTable = table.AddComponent<UITable>();
            chat.TableBox = table.AddComponent<BoxCollider>();
            chat.ScrollBar = Obj("ScrollBar", go, false).AddComponent<UIScrollBar>();
            // The chat-line template: a ChatItem with Name and Message labels, made through Prefab
            // so Begin destroys it later.
            chat.ChatItemPrefab = Prefab("ChatItem");
            ChatItem item = chat.ChatItemPrefab.AddComponent<ChatItem>();
            item.Name = Label("Name", chat.ChatItemPrefab, "");
            item.Message = Label("Message", chat.ChatItemPrefab, "");
            Button("CloseChatBtn", go, chat.Hide);
            return chat;
        }

        /// <summary>
        /// Builds one player panel. left chooses the child names and decides whether the panel
        /// fills the online control's left-side or right-side fields and the pop-up's left or right
        /// avatar.
        /// </summary>
        private static Profile Profile(string name, GameObject parent, bool left, GameOnlineControl control, ChatPopUp popUp)
        {
            GameObject go = Obj(name, parent);
            Profile profile = go.AddComponent<Profile>();
            profile.PlayerPanel = left;
            profile.Avatar = Sprite("Avatar", go);
            AvatarLoader avatar = profile.Avatar.gameObject.AddComponent<AvatarLoader>();
            profile.Piece = Sprite("Piece", go);
            profile.Name = Label("Name", go, "");
            profile.Status = Label("Status", go, "");
            profile.Clock = Label("Clock", go, "");
            profile.AvatarMask = Sprite("AvatarMask", go);
            // The avatar mask starts hidden.
            profile.AvatarMask.gameObject.SetActive(false);
            profile.WarningSound = go.AddComponent<AudioSource>();
            GameObject stuff = Obj(left ? "OnlineStuffLeft" : "OnlineStuffRight", go);
            // The lambda reads profile.TheUID at click time, so it uses whichever player the panel
            // holds then.
            profile.AddFriend = Button(left ? "FriendBtnLeft" : "FriendBtnRight", stuff, () => popUp.AddFriend(profile.TheUID));
            profile.Chat = Button(left ? "ChatBtnLeft" : "ChatBtnRight", stuff, popUp.OpenChatDialog);
            if (left)
            {
                control.leftAvatar = avatar;
                control.OnlineStuffLeft = stuff;
                control.FriendBtnLeft = profile.AddFriend.gameObject;
                control.ChatBtnLeft = profile.Chat.gameObject;
                popUp.AvatarLeft = profile.Avatar;
            }
            else
            {
                control.rightAvatar = avatar;
                control.OnlineStuffRight = stuff;
                control.FriendBtnRight = profile.AddFriend.gameObject;
                control.ChatBtnRight = profile.Chat.gameObject;
                popUp.AvatarRight = profile.Avatar;
            }
            return profile;
        }

        // A lock over a board or piece-set choice, shown while the player's score is below
        // unlockScore; the click command does not reach a choice whose lock shows.
        private static void Lock(UIToggle choice, int unlockScore)
        {
            // The lock script goes on the toggle itself, with lockBg and theLock as its children.
            BoardPieceLock boardLock = choice.gameObject.AddComponent<BoardPieceLock>();
            boardLock.UnlockScore = unlockScore;
            boardLock.lockBg = Obj("lockBg", choice.gameObject);
            boardLock.theLock = Obj("theLock", choice.gameObject);
        }

        private static ButtonResizer ClaimButton(string name, GameObject parent, string text, EventDelegate.Callback onClick)
        {
            // A plain button, plus a ButtonResizer on the same object holding the button's sprite
            // and a child label with the given text.
            UIButton button = Button(name, parent, onClick);
            ButtonResizer resizer = button.gameObject.AddComponent<ButtonResizer>();
            resizer.Background = button.gameObject.AddComponent<UISprite>();
            resizer.Label = Label("Label", button.gameObject, text);
            return resizer;
        }

        private static Transform Corner(string name, GameObject board, float x, float y)
        {
            GameObject go = Obj(name, board);
            // Only the local position is set, relative to the board object.
            go.transform.localPosition = new Vector3(x, y, 0f);
            return go.transform;
        }

        // ---- prefabs ----

        private static GameObject PiecePrefab()
        {
            GameObject go = Prefab("Piece");
            // Each piece template gets the "Piece" tag, a sprite, three sounds and the drag
            // script.
            go.tag = "Piece";
            Piece piece = go.AddComponent<Piece>();
            piece.Sprite = go.AddComponent<UISprite>();
            piece.CapturedSound = go.AddComponent<AudioSource>();
            piece.MoveSound = go.AddComponent<AudioSource>();
            piece.WrongSound = go.AddComponent<AudioSource>();
            go.AddComponent<PieceDragAndDrop>();
            return go;
        }

        private static GameObject MovePointPrefab()
        {
            GameObject go = Prefab("MovePoint");
            // Move-point copies are what Commands finds by their PossibleMovePoint Index.
            go.tag = "MovePoint";
            go.AddComponent<UISprite>();
            go.AddComponent<PossibleMovePoint>();
            return go;
        }

        private static GameObject AvatarPrefab()
        {
            GameObject go = Prefab("AvatarItem");
            go.AddComponent<UISprite>();
            go.AddComponent<UIButton>();
            AvatarListItem item = go.AddComponent<AvatarListItem>();
            // Avatar items carry their own lockBg and theLock children, like Lock adds to toggles.
            item.lockBg = Obj("lockBg", go);
            item.theLock = Obj("theLock", go);
            return go;
        }

        private static GameObject FriendItemPrefab()
        {
            GameObject go = Prefab("FriendItem");
            FriendItem item = go.AddComponent<FriendItem>();
            item.Position = Label("Position", go, "");
            item.Name = Label("Name", go, "");
            // No click callback is added to these two buttons here.
            item.FightBtn = Button("FightBtn", go, null);
            item.InboxBtn = Button("InboxBtn", go, null);
            GameObject avatar = Obj("Avatar", go);
            avatar.AddComponent<UISprite>();
            item.Avatar = avatar.AddComponent<AvatarLoader>();
            return go;
        }

        private static GameObject PendingChatItemPrefab()
        {
            GameObject go = Prefab("PendingChatItem");
            PendingChatItem item = go.AddComponent<PendingChatItem>();
            item.UsernameLb = Label("UsernameLb", go, "");
            item.MessageLb = Label("MessageLb", go, "");
            // The whole item is one button.
            item.Button = go.AddComponent<UIButton>();
            return go;
        }

        private static GameObject LibraryItemPrefab()
        {
            GameObject go = Prefab("LibraryItem");
            LibraryItem item = go.AddComponent<LibraryItem>();
            item.Bg = go.AddComponent<UISprite>();
            item.PosLb = Label("PosLb", go, "");
            item.InfoLb = Label("InfoLb", go, "");
            item.Star1 = Sprite("Star1", go);
            item.Star2 = Sprite("Star2", go);
            item.Star3 = Sprite("Star3", go);
            return go;
        }

        private static GameObject LeaderboardItemPrefab()
        {
            GameObject go = Prefab("LeaderboardItem");
            LeaderboardItem item = go.AddComponent<LeaderboardItem>();
            item.Bg = go.AddComponent<UISprite>();
            item.Position = Label("Position", go, "");
            item.Name = Label("Name", go, "");
            item.Score = Label("Score", go, "");
            return go;
        }

        private static GameObject MatchItemPrefab()
        {
            GameObject go = Prefab("MatchItem");
            MatchItem item = go.AddComponent<MatchItem>();
            item.Bg = go.AddComponent<UISprite>();
            item.PosLb = Label("PosLb", go, "");
            item.Content = Label("Content", go, "");
            return go;
        }

        // ---- small makers ----

        private static GameObject Prefab(string name)
        {
            // The object Host.MakePrefab returns is the one recorded, so Begin destroys the
            // template the scripts hold.
            GameObject go = Host.MakePrefab(new GameObject(name));
            prefabs.Add(go);
            return go;
        }

        private static GameObject Obj(string name, GameObject parent, bool active = true)
        {
            GameObject go = new GameObject(name);
            // Children hang under their parent's transform; only parentless objects join roots.
            if (parent != null)
            {
                go.transform.parent = parent.transform;
            }
            else
            {
                roots.Add(go);
            }
            // The flag is set after parenting. A child left active under a hidden parent is still
            // not activeInHierarchy, so FindActive skips it until the parent shows.
            go.SetActive(active);
            return go;
        }

        private static UILabel Label(string name, GameObject parent, string text, bool active = true)
        {
            UILabel label = Obj(name, parent, active).AddComponent<UILabel>();
            // Most labels start empty for their scripts to fill.
            label.text = text;
            return label;
        }

        private static UISprite Sprite(string name, GameObject parent)
        {
            return Obj(name, parent).AddComponent<UISprite>();
        }

        private static UIButton Button(string name, GameObject parent, EventDelegate.Callback onClick)
        {
            // A null callback leaves the button with no click handler.
            UIButton button = Obj(name, parent).AddComponent<UIButton>();
            if (onClick != null)
            {
                EventDelegate.Add(button.onClick, onClick);
            }
            return button;
        }

        private static UIToggle Toggle(string name, GameObject parent, int group, EventDelegate.Callback onChange)
        {
            UIToggle toggle = Obj(name, parent).AddComponent<UIToggle>();
            // The group number is the only link between toggles that exclude each other.
            toggle.group = group;
            if (onChange != null)
            {
                EventDelegate.Add(toggle.onChange, onChange);
            }
            return toggle;
        }

        private static UIGrid Grid(string name, GameObject parent, int maxPerLine)
        {
            UIGrid grid = Obj(name, parent).AddComponent<UIGrid>();
            // Wrapping is set per grid; BuildMenu passes 4 for avatars and 0 elsewhere.
            grid.maxPerLine = maxPerLine;
            return grid;
        }

        // A tween the scripts start themselves.
        private static T Tween<T>(GameObject go) where T : UITweener
        {
            T tween = go.AddComponent<T>();
            // Disabled right after it is added, so nothing plays until the owning script starts
            // it.
            tween.enabled = false;
            return tween;
        }
    }
}
