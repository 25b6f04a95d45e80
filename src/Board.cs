/*
 * Drives the game board scene: it turns engine callbacks into piece animations, turns taps and
 * drags into moves, and keeps the clocks, player panels and dialogs in step. Start picks a setup
 * from Setting: an offline game against the bot or a second local player, a challenge replayed
 * from stored moves, or an online match whose server events arrive through handlers installed by
 * SetUpOnline. Moves flow from MakeMove to the engine, and also to the server when online, and the
 * engine reports back through updateBoard and reportGameOver. Animations and status changes are
 * queued on busyCount, a seconds counter that Update drains each frame and that blocks input while
 * positive.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using CSharpCChessEngine;
using SimpleJSON;


/**
 * A board contains pieces
 * 
 */
public class Board : MonoBehaviour, IEngineCallBack {

  private const bool USE_BOT = false;
  /// <summary>
  /// Claim buttons are enabled only once the engine's move number exceeds this value, so from move
  /// 17 on.
  /// </summary>
  public const int MIN_MOVE_NUMBER_TO_CLAIM = 16;

  /// <summary>
  /// When true, hint moves reported by the engine are played as the local side's moves, and
  /// CanDragPiece refuses every drag.
  /// </summary>
  bool botMode;

  public GameOnlineControl OnlineControl;
  public GameContainer GameContainer;

	public Transform TopLeft;
	public Transform TopRight;
	public Transform BottomLeft;
	public Transform BottomRight;

	private BoardData boardData;
	public GameObject PiecePrototype;

	public GameObject SelectFrom;
	public GameObject SelectTo;

  public GameOverDialog GameOverDialog;

  public InfomationDialog InfoDialog;

  public Profile RightProfile;
  public Profile LeftProfile;

  private IEngineApi engine;

  /// <summary>
  /// Copied from Setting in Start; it becomes true later if OnFoundOpponent turns an offline game
  /// into a match.
  /// </summary>
  private bool isOnline;
  /// <summary>
  /// Update counts the turn timer only while this is true; while it is false, online players poll
  /// the server for readiness instead.
  /// </summary>
  private bool startMatch = false;

  /// <summary>
  /// Set when the opponent leaves; ReMatch then sends the player to the menu instead of asking the
  /// server.
  /// </summary>
  private bool onlinePlayerLeft = false;

  private bool isViewer;
  private bool isChallenge;

  /// <summary>
  /// Position after the scripted opening moves, reloaded by ReMatch.
  /// </summary>
  private string challengeFen = string.Empty;
  /// <summary>
  /// Full scripted move list of the challenge, as packed move integers.
  /// </summary>
  private JSONArray challengeMoves;
  /// <summary>
  /// Index into challengeMoves where the player's part begins, kept so ReMatch can reset
  /// numberOfMoves.
  /// </summary>
  private int savedNumberOfMoves;
  /// <summary>
  /// Index of the next scripted move that MakeMove compares against.
  /// </summary>
  private int numberOfMoves;
  /// <summary>
  /// Turns the player has to win the challenge, taken from the difficulty.
  /// </summary>
  private int numberOfAllowMove;
  /// <summary>
  /// Added to the turns-left count in updateBoard so that moves replayed before the player's start
  /// are not counted against the player.
  /// </summary>
  private int startMoveNumber;

  [HideInInspector]
  public bool Flip;
  /// <summary>
  /// CheckFlipPiece reads RedFlip and BlackFlip to orient pieces that are recreated by an undo.
  /// </summary>
  [HideInInspector]
  public bool RedFlip;
  [HideInInspector]
  public bool BlackFlip;

  private bool gameOver = false;
  /// <summary>
  /// Seconds since the last move in an online match; Update reports a timeout when it reaches
  /// Setting.TURN_TIME_OUT.
  /// </summary>
  private float turnCount = 0;

  // Possible point for selected piece to move
  public GameObject SelectedMark;
  public GameObject PossibleMovePrefab;
  /// <summary>
  /// Pool of destination markers; PieceSelected fills one per legal destination, and
  /// clearPossibleMove hides them all.
  /// </summary>
  private List<PossibleMovePoint> PossibleMoves = new List<PossibleMovePoint>(17);

  public UITexture BoardTexture;

  public AudioSource InCheckSound;
  /// <summary>
  /// Set by SyncData so that the next full redraw runs with fast animation.
  /// </summary>
  private bool forceSetBoard;

	// Use this for initialization
	private void Start () {
    // The mode flags are read first because every later step branches on them; the board data is
    // built from the four corner transforms and the piece prototype.
    isOnline = Setting.IsOnlineGame;
    isViewer = Setting.IsViewer;
    isChallenge = Setting.IsChallenge;
    SetTheme ();
    boardData = new BoardData (TopLeft, TopRight, BottomLeft, BottomRight, PiecePrototype);
    StartCoroutine (UpdateSize ());

    // The engine is a shared instance told to report to this board, so every engine event lands in
    // the IEngineCallBack methods below.
    engine = ChessEngine.GetInstance ();
    engine.setCallBack (this);

    SelectFrom.SetActive (false);
    SelectTo.SetActive (false);
    SelectedMark.SetActive (false);
    GameOverDialog.gameObject.SetActive (false);
    
    // Set up possible move point
    for (int i = 0; i < 17; ++i) {
      // The 17 markers are created once, hidden, and reused for every selection.
      GameObject o = NGUITools.AddChild (gameObject, PossibleMovePrefab);
      o.SetActive (false);
      PossibleMoves.Add (o.GetComponent<PossibleMovePoint> ());
    }

    // Viewers load the watched game at once from Setting.ViewerData; players see the pairing
    // dialog and wait for OnStartMatch.
    if (isOnline) {
      OnlineControl.SetOnline ();
      SetUpOnline ();

      if (isViewer) {
        SetupViewer ();
      }
      else {
        ShowPvPDialog (NetworkService.GetInstance().Username, NetworkService.GetInstance().oppName);
      }
    }
    else {
      OnlineControl.SetOffline();
      // Offline games are set up in PostStart after a short wait.
      StartCoroutine (PostStart ());

      NetworkService ns = NetworkService.GetInstance ();
      // While still connected to the matchmaking server, a non-challenge offline game can be
      // interrupted: a found opponent switches this board to online and resets it, and an
      // invitation offers to join a room.
      if (!isChallenge && ns.IsConnectedToConnector ()) {
        ns.OnFoundOpponent = (uid1, uid2, rto, mto) => {
          // mto is divided by 1000, so 30000 becomes a 30-second turn limit matching the seconds
          // counted by Update.
          Setting.TURN_TIME_OUT = mto / 1000;
          OnlineControl.SetOnline ();
          Setting.IsOnlineGame = true;
          botMode = false;
          isOnline = true;
          startMatch = false;
          gameOver = false;
          turnCount = 0;
          // The board, markers and flags are cleared here because SetUpOnline and OnStartMatch
          // then build the match on top of this state.
          boardData.ClearBoard ();
          SelectFrom.SetActive (false);
          SelectTo.SetActive (false);
          GameOverDialog.gameObject.SetActive (false);
          ShowPvPDialog (uid1, uid2);
          SetUpOnline ();
        };

        ns.OnMatchInvitation = (sender, rid) => {
          InfoDialog.Hide();
          InfoDialog.SetTitle(Localization.Get ("info"));
          InfoDialog.SetContent(string.Format(Localization.Get ("matchInviteGot"), sender));
          InfoDialog.AddButton(Localization.Get ("yes"), delegate () {
            JoinRoom (rid);
            InfoDialog.HideExe ();
          });
          InfoDialog.AddButton(Localization.Get ("no"), delegate () {
            ns.RefuseMatchInvitation (sender, null);
            InfoDialog.HideExe();
          }, true);
          InfoDialog.Show();
        };
      }
    }
  }

  /// <summary>
  /// Loads the watched game from the FEN in Setting.ViewerData under mode 2, resets the turn and
  /// claim state, and marks the last move if the data carries one.
  /// </summary>
  private void SetupViewer() {
    JSONNode data = Setting.ViewerData;
    ShowPvPDialog((string)data["uid1"], (string)data["uid2"]);
    startMatch = true;
    Setting.GameMode = 2;
    engine.setGameMode (Setting.GameMode);
    engine.loadGame((string)data["fen"]);
    gameOver = false;
    turnCount = 0;
    claim = 0;
    sentClaim = 0;
    SetFlag(Setting.GameMode);
    InfoDialog.Hide();
    if (data["lastMove"] != null) {
      SetSelect(data["lastMove"].AsInt);
    }
  }

  private void SetSelect(int move) {
    // tempMove decodes the packed move so both its from and to cells can be highlighted; the
    // shared tempMove is overwritten on each call.
    tempMove.set(move);
    SelectFrom.SetActive(true);
    SelectFrom.transform.localPosition = boardData.GetPositionFromIndex(
        boardData.GetIndex (tempMove.fx, tempMove.fy));
    SelectTo.SetActive(true);
    SelectTo.transform.localPosition = boardData.GetPositionFromIndex(
        boardData.GetIndex (tempMove.tx, tempMove.ty));
  }

  private void ShowPvPDialog(string uid1, string uid2) {
    // The Ok button closes the dialog only once the match has started, and the dialog has a
    // 30-second timeout.
    InfoDialog.Hide ();
    InfoDialog.SetTitle(Localization.Get ("foundOpponent"));
    InfoDialog.SetContent(uid1 + " vs " + uid2);
    InfoDialog.SetTimeOut (30, null);
    InfoDialog.AddButton("Ok", delegate() {
      if (startMatch) {
        InfoDialog.Hide();
      }
    });
    InfoDialog.Show();
  }

  private void JoinRoom(string roomId) {
    // Only failures are handled: codes 404 and 405 get their own messages, and any other code gets
    // a general error.
    NetworkService.GetInstance().JoinRoom(roomId, delegate(bool err, int code) {
      if (err) {
        string msg;
        if (code == 404) {
          msg = Localization.Get("joinRoomNotExist");
        }
        else if (code == 405) {
          msg = Localization.Get("joinRoomOwner");
        }
        else {
          msg = Localization.Get("joinRoomError");
        }
        InfoDialog.Hide();
        InfoDialog.SetTitle(Localization.Get("error"));
        InfoDialog.SetContent(msg);
        InfoDialog.Show();
      }
    });
  }

  private void SetTheme() {
    // Both IDs are clamped to 1..3 so the resource names stay within board1..board3 and
    // Pieces1..Pieces3; for example, a saved BoardID of 5 loads board3, and the clamped values are
    // saved back.
    Setting.BoardID = Mathf.Clamp(Setting.BoardID, 1, 3);
    Setting.PieceID = Mathf.Clamp(Setting.PieceID, 1, 3);
    BoardTexture.mainTexture = Resources.Load("board" + Setting.BoardID) as Texture;
    UISprite sprite = PiecePrototype.GetComponent<UISprite>();
    UIAtlas atlas = Resources.Load("Pieces" + Setting.PieceID, typeof(UIAtlas)) as UIAtlas;
    sprite.atlas = atlas;
    Setting.SaveSetting();
    // Unloading unused assets and collecting afterwards lets the replaced texture and atlas be
    // freed.
    Resources.UnloadUnusedAssets();
    System.GC.Collect();
  }

  private IEnumerator UpdateSize() {
    // Sizes are read one frame after Start.
    yield return 0;
    // Everything is scaled against an 838-pixel board height, so a board 1257 pixels high gives a
    // ratio of 1.5.
    float ratio = GetComponent<UITexture> ().height / 838f;
    boardData.UpdateSize(ratio);
    UpdateSizeSprite(SelectFrom, ratio);
    UpdateSizeSprite(SelectTo, ratio);
    UpdateSizeSprite(SelectedMark, ratio);
    for (int i = 0; i < 17; ++i) {
      UpdateSizeSprite(PossibleMoves[i].gameObject, ratio);
    }
  }

  private void UpdateSizeSprite(GameObject sprite, float ratio) {
    UISprite s = sprite.GetComponent<UISprite>();
    // Scales the current size, so repeated calls compound: a 60-pixel sprite at ratio 1.5 becomes
    // 90, then 135.
    s.width = (int) (s.width * ratio);
    s.height = (int) (s.height * ratio);
  }

  private IEnumerator PostStart() {
    yield return new WaitForSeconds(0.1f);
    if (isChallenge) {
      // The scripted list is split: the first moves.Count minus moveToWin moves are replayed here,
      // and the rest are what MakeMove expects from the player, together with the scripted
      // replies. For example, 12 moves with 5 to win replays 7.
      JSONNode challenge = Setting.ChallengeData;
      string fen = (string) challenge["fen"];
      if (Setting.DifficultMode != 2) {
        // Except on difficulty 2, the callback is detached while the opening moves are replayed,
        // so the board gets no updates for them; it is reattached and the resulting FEN is loaded
        // further down.
        engine.setCallBack(null);
      }
      engine.setGameMode(2);
      if (fen != null) {
        engine.loadGame(fen);
      }
      else {
        engine.newGame();
      }
      JSONArray moves = challenge["moves"].AsArray;
      int moveToWin = Setting.LIBRARY_EASY_TURN_TO_WIN;
      // DifficultMode 1 and 2 pick the medium and hard turn counts; any other value falls back to
      // easy.
      switch (Setting.DifficultMode) {
        case 1:
          moveToWin = Setting.LIBRARY_MEDIUM_TURN_TO_WIN;
          break;
        case 2:
          moveToWin = Setting.LIBRARY_HARD_TURN_TO_WIN;
          break;
        default:
          moveToWin = Setting.LIBRARY_EASY_TURN_TO_WIN;
          break;
      }
      numberOfAllowMove = moveToWin;
      OnlineControl.SetNumberOfTurnToWin(moveToWin);
      int n = moves.Count - moveToWin;
      numberOfMoves = n;
      savedNumberOfMoves = n;
      challengeMoves = moves;
      startMoveNumber = n;
      for (int i = 0; i < n; i++) {
        engine.makeMove(moves[i].AsInt);
      }
      int gameState = challenge["gameState"].AsInt;
      // A challenge gameState of -1 means the player takes red, and any other value means black.
      bool playerRed = gameState == -1;
      string newFen = engine.getFen();

      engine.setLv(1);
      // After the callback is reattached, loading newFen gives the board one full update, and
      // startMoveNumber drops to 0 because move numbers now count from the loaded position.
      if (Setting.DifficultMode != 2) {
        engine.setCallBack(this);
        engine.loadGame(newFen);
        startMoveNumber = 0;
      }

      // Mode 0 makes the player red against the bot and mode 1 makes the player black, matching
      // how SetProfile and reportGameOver read them.
      engine.setGameMode(playerRed ? 0 : 1);
      challengeFen = newFen;
    }
    else {
      // Half a second of busy time holds off input and the first status update while the new game
      // is set up.
      busyCount += 0.5f;
      // The game is created under mode 2 and the chosen mode is applied afterwards, the same order
      // used by every load in this class.
      engine.setGameMode(2);
      engine.setLv(Setting.Difficulty);
      engine.newGame();
      engine.setGameMode(Setting.GameMode);
      SetFlag(Setting.GameMode);
    }
    SetProfile();
  }

  private Profile GetSideProfile(bool red) {
    // Returns whichever profile shows the requested color, with the left one as the fallback.
    return RightProfile.IsRed == red ? RightProfile : LeftProfile;
  }

  /**
   * Request an hint move from bot after delay. Make it looks like bot is 
   * thinking.
   */
  private IEnumerator RequestHintDelay() {
    yield return new WaitForSeconds(1);
    // A hint is asked for only in online modes 3 and 4, and only on the human side's turn; the
    // answer arrives in reportHintMove.
    if (engine.getGameMode() == 3 || engine.getGameMode() == 4) {
      if (engine.isHumanToMove()) {
        engine.requestHint();
      }
    }
  }

  private void SetProfile() {
    // The left profile is always the local player, or uid1 when watching, and the right profile is
    // always the opponent; only the colors change with the mode.
    if (isChallenge) {
      int gameState = Setting.ChallengeData["gameState"].AsInt;
      bool red = gameState == -1;
      RightProfile.SetSide(!red);
      RightProfile.SetName(Localization.Get("player2"));
      RightProfile.SetClock(0);
      LeftProfile.SetSide(red);
      LeftProfile.SetName(Setting.Username != null ? NetworkService.GetInstance().Username : Localization.Get("player"));
      LeftProfile.SetClock(Setting.TURN_TIME_OUT);
      LeftProfile.SetUID(Setting.Username != null ? NetworkService.GetInstance().Username : Localization.Get("player"));
      LeftProfile.SetClock(0);
      // Challenge boards flip when the player has black.
      SetFlag(red ? 0 : 1);
      return;
    }
    switch (Setting.GameMode) {
      case 0: // Human - Bot
        RightProfile.SetSide(false);
        RightProfile.SetName(Localization.Get ("computer"));
        RightProfile.SetClock(0);
        LeftProfile.SetSide(true);
        LeftProfile.SetName(Localization.Get ("player"));
        LeftProfile.SetClock(0);
        break;
      case 1: // Bot - Human
        RightProfile.SetSide (true);
        RightProfile.SetName(Localization.Get ("computer"));
        RightProfile.SetClock(0);
        LeftProfile.SetSide(false);
        LeftProfile.SetName(Localization.Get ("player"));
        LeftProfile.SetClock(0);
        break;
      // Modes 3 and 4 are online games with this player as red or black. Names fall back to
      // localized labels when none is known, and both clocks start at the turn limit.
      case 3:
        string oppName = NetworkService.GetInstance().oppName;
        RightProfile.SetSide(false);
        RightProfile.SetName(oppName != null ? oppName : Localization.Get("player2"));
        RightProfile.SetClock(Setting.TURN_TIME_OUT);
        RightProfile.SetUID(oppName != null ? oppName : Localization.Get("player2"));
        LeftProfile.SetSide(true);
        LeftProfile.SetName(Setting.Username != null ? NetworkService.GetInstance().Username : Localization.Get("player"));
        LeftProfile.SetClock(Setting.TURN_TIME_OUT);
        LeftProfile.SetUID(Setting.Username != null ? NetworkService.GetInstance().Username : Localization.Get ("player"));
        break;
      case 4:
        oppName = NetworkService.GetInstance().oppName;
        RightProfile.SetSide(true);
        RightProfile.SetName(oppName != null ? oppName : Localization.Get ("player2"));
        RightProfile.SetClock(Setting.TURN_TIME_OUT);
        RightProfile.SetUID(oppName != null ? oppName : Localization.Get("player2"));
        LeftProfile.SetSide(false);
        LeftProfile.SetName(Setting.Username != null ? NetworkService.GetInstance().Username : Localization.Get("player"));
        LeftProfile.SetClock(Setting.TURN_TIME_OUT);
        LeftProfile.SetUID(Setting.Username != null ? NetworkService.GetInstance().Username : Localization.Get("player"));
        break;
      case 2:
        // Viewers see uid1 on the left as red and uid2 on the right as black, with PlayerPanel
        // turned off on the left profile.
        if (isViewer) {
          RightProfile.SetSide(false);
          RightProfile.SetName((string)Setting.ViewerData["uid2"]);
          RightProfile.SetClock(Setting.TURN_TIME_OUT);
          RightProfile.SetUID((string)Setting.ViewerData["uid2"]);
          LeftProfile.SetSide(true);
          LeftProfile.SetName((string)Setting.ViewerData["uid1"]);
          LeftProfile.SetClock(Setting.TURN_TIME_OUT);
          LeftProfile.SetUID((string)Setting.ViewerData["uid1"]);
          LeftProfile.PlayerPanel = false;
          OnlineControl.RefreshAvatarInViewMode();
        }
        else {
          RightProfile.SetSide(false);
          RightProfile.SetName(Localization.Get ("player2"));
          RightProfile.SetClock(0);
          LeftProfile.SetSide(true);
          LeftProfile.SetName(Localization.Get ("player1"));
          LeftProfile.SetClock(0);
        }
        break;
    }
  }

  private void SetFlag(int gameMode) {
    // The board and both piece colors are flipped when the local player has black (modes 1 and 4);
    // modes 0, 2 and 3 keep the default orientation.
    switch (gameMode) {
      case 0:
      case 3:
        GameContainer.FlipBoard(false);
        GameContainer.FlipRed(false);
        GameContainer.FlipBlack(false);
        break;
      case 1:
      case 4:
        GameContainer.FlipBoard(true);
        GameContainer.FlipRed(true);
        GameContainer.FlipBlack(true);
        break;
      case 2:
        GameContainer.FlipBoard(false);
        GameContainer.FlipRed(false);
        GameContainer.FlipBlack(false);
        break;
      default:
        Debug.LogError("Unknown game mode to set flag " + Setting.GameMode);
        break;
    }
  }

  private void SetUpOnline() {
    // Matchmaking handlers are dropped first so a further invitation or pairing cannot reset the
    // board during the match.
    NetworkService ns = NetworkService.GetInstance();
    ns.OnMatchInvitation = null;
    ns.OnFoundOpponent = null;

    // Shows the player-left dialog unless this player's own match has already ended. In every case
    // the game is ended, both clocks stop, and the local side leaves the match if it is still in
    // it.
    ns.OnLeaveMatch = delegate(string uid) {
      if (!isViewer && gameOver && startMatch) {
        gameOver = true;
      }
      else {
        InfoDialog.Hide();
        InfoDialog.SetTitle(Localization.Get ("playerLeft"));
        InfoDialog.SetContent(string.Format(
            Localization.Get ("playerLeftMsg"), uid));
        InfoDialog.AddButton("Ok", delegate() {
          InfoDialog.Hide();
          busyCount += 1;
          GameContainer.ToMenuForce();
        }, true);
        InfoDialog.Show();

        if (isViewer) {
          GameOverDialog.gameObject.SetActive(false);
        }
      }

      gameOver = true;
      onlinePlayerLeft = true;
      RightProfile.StopClock ();
      LeftProfile.StopClock ();
      if (ns.InMatch) {
        ns.LeaveMatch(null);
      }
    };
    // The mode is 3 if this player has red and 4 otherwise; viewers switch to mode 2 and store the
    // names and FEN for SetProfile. The FEN is loaded under mode 2 before the real mode is set,
    // and the turn, claim and marker state is reset.
    ns.OnStartMatch = delegate(string fen, string uid1, string uid2) {
      startMatch = true;
      Setting.GameMode = (ns.thisPlayerPlayRed) ? 3 : 4;
      if (isViewer) {
        Setting.GameMode = 2;
        Setting.ViewerData["uid1"] = uid1;
        Setting.ViewerData["uid2"] = uid2;
        Setting.ViewerData["fen"] = fen;
      }
      busyCount += 0.5f;
      engine.setGameMode(2);
      engine.loadGame(fen);
      engine.setGameMode (Setting.GameMode);
      gameOver = false;
      turnCount = 0;
      claim = 0;
      sentClaim = 0;
      SelectFrom.SetActive(false);
      SelectTo.SetActive(false);
      SetFlag(Setting.GameMode);
      InfoDialog.Hide();
      GameOverDialog.gameObject.SetActive(false);
    };
    ns.OnReadyTimeOut = delegate() {
      InfoDialog.Hide();
      InfoDialog.SetTitle(Localization.Get ("playerNotReady"));
      InfoDialog.SetContent(Localization.Get ("playerNotReadyMsg"));
      InfoDialog.AddButton("Ok", delegate() {
        InfoDialog.Hide();
        busyCount += 1;
        GameContainer.ToMenuForce();
      }, true);
      InfoDialog.Show();
      gameOver = true;
    };
    ns.OnCancelMatch = delegate(string uid) {
      // The player's own cancellation is ignored.
      if (ns.Username.Equals(uid)) {
        return;
      }
      InfoDialog.Hide();
      InfoDialog.SetTitle(Localization.Get ("playerCancelMatch"));
      InfoDialog.SetContent(string.Format(Localization.Get ("playerCancelMatchMsg"), uid));
      InfoDialog.AddButton("Ok", delegate() {
        InfoDialog.Hide();
        busyCount += 1;
        GameContainer.ToMenuForce();
      }, true);
      InfoDialog.Show();
      gameOver = true;
    };
    // Own moves come back from the server too, but MakeMove has already played them locally, so
    // only the opponent's moves are applied. An invalid move triggers a full FEN resync, and the
    // turn timer restarts in either case.
    ns.OnMove = delegate(string uid, int move) {
      // Of enemy move
      if (!uid.Equals(ns.Username)) {
        if (engine.isValidMove(move)) {
          engine.makeMove(move);
          if (botMode) {
            Debug.Log("request hint");
            StartCoroutine(RequestHintDelay());
          }
        }
        else {
          Debug.LogError("Server push invalid move " + move);
          SyncFenWithServer();
        }
      }
      turnCount = 0;
    };
    // The result is chosen from the local player's view by comparing names with win and lose. The
    // dialog opens only after the queued animations, through the busyCount delay.
    ns.OnGameOver = (draw, win, lose) => {
      gameOver = true;
      if (draw) {
        GameOverDialog.SetResult(GameOverDialog.GameResult.Draw);
      }
      else if (isViewer) {
        // In viewer mode uid1 is the red player, so comparing the winner with uid1 decides which
        // color the dialog credits.
        GameOverDialog.PlayerPlayRed = win.Equals((string)Setting.ViewerData["uid1"]);
        GameOverDialog.ViewerWin = win;
        GameOverDialog.ViewerLose = lose;
        GameOverDialog.SetResult(GameOverDialog.GameResult.Win);
        startMatch = false;
        gameOver = false;
        turnCount = 0f;
      }
      else if (NetworkService.GetInstance().Username.Equals(win)) {
        GameOverDialog.PlayerPlayRed = ns.thisPlayerPlayRed;
        GameOverDialog.SetResult(GameOverDialog.GameResult.Win);
      }
      else if (NetworkService.GetInstance().Username.Equals(lose)) {
        GameOverDialog.PlayerPlayRed = ns.thisPlayerPlayRed;
        GameOverDialog.SetResult(GameOverDialog.GameResult.Lose);
      }
      else {
        GameOverDialog.SetResult(GameOverDialog.GameResult.Undefined);
      }
      RightProfile.StopClock();
      LeftProfile.StopClock();
      StartCoroutine(ShowGameOverCoroutine(busyCount));
    };
    // An opponent's claim is answered by its mirror when accepted: a win claim sends a lose claim,
    // a lose claim sends a win claim, and a draw claim sends a draw; Cancel refuses it.
    ns.OnClaim = (uid, type) => {
      Debug.Log(uid + " claim " + type);
      if (NetworkService.GetInstance().Username.Equals(uid)) {
        return;
      }
      InfoDialog.Hide();
      InfoDialog.SetTitle(Localization.Get("playerClaim"));
      InfoDialog.SetContent(string.Format(Localization.Get ("playerClaimMsg"),
            uid, EngineConstant.ClaimToString (type)));
      InfoDialog.AddButton ("Ok", delegate() {
        if (type == EngineConstant.CLAIM_WIN) {
          ClaimLose ();
        }
        else if (type == EngineConstant.CLAIM_LOSE) {
          ClaimWin ();
        }
        else if (type == EngineConstant.CLAIM_DRAW) {
          ClaimDraw ();
        }
        else {
          Debug.LogError ("Unknown claim " + type);
        }
        InfoDialog.Hide();
      });
      InfoDialog.AddButton(Localization.Get ("cancel"), delegate() {
        ns.RefuseClaim ();
        InfoDialog.Hide ();
      });
      InfoDialog.Show();
    };
    ns.OnRefuseClaim = (uid) => {
      // Viewers ignore refusals, and so does the player whose own refusal is echoed back.
      if (NetworkService.GetInstance ().Username.Equals (uid) || isViewer) {
        return;
      }

      InfoDialog.Hide ();
      InfoDialog.SetTitle (Localization.Get ("info"));
      InfoDialog.SetContent (Localization.Get ("claimRefuse"));
      InfoDialog.SetTimeOut (10, null);
      InfoDialog.Show ();
    };

    // Players report ready three seconds later; viewers never do.
    if (!isViewer) {
      StartCoroutine(SendReady());
    }
  }

  private IEnumerator SendReady() {
    yield return new WaitForSeconds(3);
    NetworkService.GetInstance().ClientReady();
  }

	public bool IsOnline() {
		return isOnline;
	}

	public void reportGameOver (int gameState) {
    // A challenge counts as solved when zero or more moves are still left, and difficulty 0, 1 or
    // 2 is stored as level 1, 2 or 3; with no moves left, the result is a challenge failure.
    RightProfile.StopClock ();
    LeftProfile.StopClock ();
    bool challengeFail = false;
    if (isChallenge) {
      if (OnlineControl.GetChallengeMoveLeft() >= 0) {
        int lv = 0;
        switch (Setting.DifficultMode) {
        case 2:
          lv = 3;
          break;
        case 1:
          lv = 2;
          break;
        case 0:
          lv = 1;
          break;
        default:
          lv = 0;
          break;
        }
        Setting.SetSolvedMatchesLv(Setting.CurrentLibraryMatchId, lv);
      }
      else {
        challengeFail = true;
      }
    }

		// Only offline games build the result here; online results come from the server's
		// OnGameOver handler.
		if (!isOnline) {
			int gameMode = engine.getGameMode();
      gameOver = true;
      if (isChallenge && challengeFail) {
        GameOverDialog.SetResult(GameOverDialog.GameResult.ChallengeFail);
      }
      else {
        // gameState -1 is a red win, 0 a draw and 1 a black win. In modes 0 and 1 it becomes a win
        // or a loss for the human, who plays red in mode 0 and black in mode 1.
        switch (gameState) {
          case -1:
            if (gameMode == 2) {
              GameOverDialog.SetResult(GameOverDialog.GameResult.PvPRedWin);
            }
            else if (gameMode == 0) {
              GameOverDialog.PlayerPlayRed = true;
              GameOverDialog.SetResult(GameOverDialog.GameResult.Win);
            }
            else if (gameMode == 1) {
              GameOverDialog.PlayerPlayRed = false;
              GameOverDialog.SetResult(GameOverDialog.GameResult.Lose);
            }
            else {
              GameOverDialog.SetResult(GameOverDialog.GameResult.Undefined);
            }
            break;
          case 0:
            GameOverDialog.SetResult(GameOverDialog.GameResult.Draw);
            break;
          case 1:
            if (gameMode == 2) {
              GameOverDialog.SetResult(GameOverDialog.GameResult.PvPBlackWin);
            }
            else if (gameMode == 0) {
              GameOverDialog.PlayerPlayRed = true;
              GameOverDialog.SetResult(GameOverDialog.GameResult.Lose);
            }
            else if (gameMode == 1) {
              GameOverDialog.PlayerPlayRed = false;
              GameOverDialog.SetResult(GameOverDialog.GameResult.Win);
            }
            else {
              GameOverDialog.SetResult(GameOverDialog.GameResult.Undefined);
            }
            break;
        }
      }
      // The dialog waits for the animations already queued on busyCount.
      StartCoroutine(ShowGameOverCoroutine(busyCount));
		}
  }

	public void reportHintMove (int fx, int fy, int tx, int ty) {
		// Hints are played as real moves only in bot mode and before the game ends; otherwise they
		// are dropped.
		if (botMode && !gameOver) {
            MakeMove (Move.fromMove(fx, fy, tx, ty).getMove ());
		}
	}
	
	public void reportResponse (int resp) {
    }

  /** This method will be called anything a move is made
   * 
   */
  public void updateBoard (int moveNum, bool redMove, int[] board, Move lastMove, Move redoMove, Move undoMove) {
    // The turn status is applied after the current busyCount delay, so it shows once earlier
    // animations finish.
    StartCoroutine(SetTurnStatus(redMove, engine.inCheck(), busyCount));
    // With no move given, the whole position is redrawn, as after a new or loaded game, and the
    // game is treated as started again. In bot mode on the human side's turn, a hint is requested
    // as well.
    if (lastMove == null && redoMove == null && undoMove == null) {
      // After a server resync the redraw runs with fast piece animation, and the player's setting
      // is restored right after.
      if (forceSetBoard) {
        forceSetBoard = false;
        bool fastAni = Setting.FastPieceAnimation;
        Setting.FastPieceAnimation = true;
        boardData.SetBoard(board);
        Setting.FastPieceAnimation = fastAni;
      }
      else {
        boardData.SetBoard(board);
      }
      gameOver = false;
      startMatch = true;
      SetProfile();
      if (botMode && engine.isHumanToMove()) {
        StartCoroutine(RequestHintDelay());
      }
    }
    else {
      // A played or redone move animates forward; an undone move animates backward, from its
      // target to its origin.
      Move availMove = (lastMove != null) ? lastMove : redoMove;
      if (availMove != null) {
        // Each move waits for the animations queued before it and then extends the queue by 0.6
        // seconds, or 0.05 with fast animation: two quick moves start at 0 and at 0.6.
        StartCoroutine(MovePieceCoroutine(availMove.fx, availMove.fy, availMove.tx, availMove.ty, busyCount));
        busyCount += Setting.FastPieceAnimation ? 0.05f : 0.6f;
      }
      else if (undoMove != null) {
        availMove = undoMove;
        // The value at the move's target square in the board after the undo is passed along; when
        // it is non-zero, MovePiece receives it and the returned piece is oriented by
        // CheckFlipPiece.
        int pieceType = board[boardData.GetIndex (availMove.tx, availMove.ty)];
        StartCoroutine(MovePieceCoroutine(availMove.tx, availMove.ty, availMove.fx, availMove.fy, busyCount, pieceType));
        busyCount += Setting.FastPieceAnimation ? 0.05f : 0.6f;
      }

      if (isChallenge) {
        // Turns left: with 5 allowed, startMoveNumber 0 and moveNum 3, this shows 5 - 3 + 0 + 1 =
        // 3.
        OnlineControl.SetNumberOfTurnToWin(numberOfAllowMove - moveNum + startMoveNumber + 1);
      }
    }
  }

  private IEnumerator SetTurnStatus(bool redMove, bool inChecked, float delay) {
    // The side to move gets the running clock and a Thinking or Checked status, with the check
    // sound; the other side waits. Claims are allowed only on the local player's own online turn
    // after move 16: a red turn in mode 3 or a black turn in mode 4.
    yield return new WaitForSeconds(delay);
    if (redMove) {
      Profile redPlayer = GetSideProfile (true);
      Profile blackPlayer = GetSideProfile (false);
      redPlayer.StartClock();
      blackPlayer.StopClock ();
      blackPlayer.SetStatus (Profile.PlayerStatus.Waiting);
      if (inChecked) {
        redPlayer.SetStatus(Profile.PlayerStatus.Checked);
        InCheckSound.Play();
      } else {
        redPlayer.SetStatus(Profile.PlayerStatus.Thinking);
      }
      OnlineControl.SetEnableClaim (engine.getMoveNumber () > MIN_MOVE_NUMBER_TO_CLAIM
            && engine.getGameMode () == 3);
    } else {
      Profile blackPlayer = GetSideProfile (false);
      Profile redPlayer = GetSideProfile (true);
      blackPlayer.StartClock();
      redPlayer.StopClock ();
      redPlayer.SetStatus (Profile.PlayerStatus.Waiting);
      if (inChecked) {
        blackPlayer.SetStatus(Profile.PlayerStatus.Checked);
        InCheckSound.Play();
      } else {
        blackPlayer.SetStatus(Profile.PlayerStatus.Thinking);
      }
      OnlineControl.SetEnableClaim (engine.getMoveNumber () > MIN_MOVE_NUMBER_TO_CLAIM
            && engine.getGameMode () == 4);
    }
    OnlineControl.TestShowFriendBtn();
    // If the game ended during the delay, both clocks are stopped again so this status change
    // cannot leave one running.
    if (gameOver) {
      RightProfile.StopClock ();
      LeftProfile.StopClock ();
    }
  }

  private IEnumerator MovePieceCoroutine(int fx, int fy, int tx, int ty, float delay, int pieceType = 0) {
    // After the delay, moves the piece and puts the from and to markers on the move's cells. A
    // pieceType of 0 is a plain move; any other value is forwarded for the undo case.
    yield return new WaitForSeconds(delay);
    if (pieceType == 0) {
      boardData.MovePiece(fx, fy, tx, ty);
    }
    else {
      Piece p = boardData.MovePiece (fx, fy, tx, ty, pieceType);
      CheckFlipPiece (p);
    }
    SelectFrom.SetActive(true);
    SelectFrom.transform.localPosition = boardData.GetPositionFromIndex(boardData.GetIndex(fx, fy));
    SelectTo.SetActive(true);
    SelectTo.transform.localPosition = boardData.GetPositionFromIndex(boardData.GetIndex(tx, ty));
  }

  private IEnumerator ShowGameOverCoroutine(float delay) {
    yield return new WaitForSeconds(delay);
    // Any info dialog is hidden before the result is shown.
    InfoDialog.Hide();
    GameOverDialog.gameObject.SetActive(true);
  }

  private void CheckFlipPiece(Piece p) {
    // A 180-degree rotation gives a recreated piece the orientation that its color's flip flag
    // asks for.
    if (p != null) {
      if (p.IsRedPiece () && RedFlip) {
        p.gameObject.transform.Rotate (0, 0, 180);
      }
      else if (p.IsBlackPiece () && BlackFlip) {
        p.gameObject.transform.Rotate (0, 0, 180);
      }
    }
  }

	void OnDestroy () {
		// Detaches from the shared engine and network service and clears the static Setting flags,
		// so the next scene starts as an offline, non-viewer, non-challenge game with normal
		// animation.
		if (engine != null) {
			engine.setCallBack (null);
      engine = null;
		}
    if (isOnline) {
      NetworkService.GetInstance().LeaveMatch(null);
    }
    NetworkService.GetInstance().ClearCallback();
    Setting.IsOnlineGame = false;
    Setting.IsViewer = false;
    Setting.ViewerData = null;
    Setting.IsChallenge = false;
    Setting.ChallengeData = null;
    Setting.FastPieceAnimation = false;

    PieceDragAndDrop.dragCount = 0;
	}

	public BoardData GetBoardData () {
		return boardData;
	}

  private void clearPossibleMove() {
    // Drops the selection and hides every marker, setting each marker's Index to -1.
    selectedPiece = null;
    SelectedMark.SetActive(false);
    foreach (PossibleMovePoint p in PossibleMoves) {
      p.gameObject.SetActive(false);
      p.Index = -1;
    }
  }

  public void MovePointSelected(int index) {
    // Checks run in order: a piece is selected, it is not being dragged, the cell index is in
    // range, and both engine and board are idle; a busy state snaps the piece back. The move is
    // packed from the two cells' x and y and played only if the engine accepts it.
    if (selectedPiece == null) {
      Debug.Log("Selected piece is null");
      return;
    }
    if (selectedPiece.Dragging) {
      Debug.Log("Piece is in drag mode");
      return;
    }
    if (index < 0 || index >= BoardData.NUMBER_OF_CELL) {
      Debug.Log("Index is out of bound");
      return;
    }
    if (engine.isThinking() || busy) {
      Debug.Log("Engine is busy");
      PieceReposition(selectedPiece);
      return;
    }
    int from = selectedPiece.Index;
    int to = index;
    int move = Move.fromMove(boardData.GetIndexX(from), boardData.GetIndexY(from), boardData.GetIndexX(to), boardData.GetIndexY(to)).getMove();
    if (IsValidMove(move)) {
      MakeMove(move);
    }
    else {
      selectedPiece.PlayWrongSound();
      PieceReposition(selectedPiece);
    }
  }

  public void PieceSelected(Piece p) {
    // A piece the player may move is selected and its destinations marked. Tapping any other piece
    // while one is selected is taken as choosing that piece's cell, so a tap on an enemy piece
    // tries to capture it.
    if (CanDragPiece(p)) {
      List<int> posibleMoves = engine.getPosibleMoves(p.Index);
      int count = 0;
      clearPossibleMove();
      foreach (int i in posibleMoves) {
        Vector3 pos = boardData.GetPositionFromIndex(i);
        PossibleMovePoint point = PossibleMoves[count];
        point.gameObject.SetActive(true);
        point.gameObject.transform.localPosition = pos;
        point.Index = i;
        ++count;
      }
      Vector3 selectPos = boardData.GetPositionFromIndex(p.Index);
      SelectedMark.SetActive(true);
      SelectedMark.transform.localPosition = selectPos;
      selectedPiece = p;

      if (isChallenge) {
        Setting.FastPieceAnimation = false;
      }
    }
    else if (selectedPiece != null) {
      MovePointSelected(p.Index);
    }
  }

  public void PieceRelease(Piece p) {
    // When busy, the piece is returned without a sound; an illegal drop plays the error sound
    // before the piece is returned. The target cell is found from where the piece was dropped.
    if (engine.isThinking() || busy) {
      Debug.Log("Engine is busy");
      PieceReposition(p);
      return;
    }
    int from = p.Index;
    int to = boardData.GetIndexFromPosition(p);
    int move = Move.fromMove(boardData.GetIndexX(from), boardData.GetIndexY(from), boardData.GetIndexX(to), boardData.GetIndexY(to)).getMove();
    if (IsValidMove(move)) {
      MakeMove(move);
    }
    else {
      p.PlayWrongSound();
      PieceReposition(p);
    }
  }

  protected bool IsValidMove(int move) {
    return engine.isValidMove(move);
  }

  private void SyncFenWithServer() {
    // Asks the server for the current game and passes the reply to SyncData whatever the error
    // flag; SyncData ignores data without a FEN.
    NetworkService.GetInstance().GetFEN(delegate(bool err, JSONNode data) {
      SyncData(data);
    });
  }

  private void SyncData(JSONNode data) {
    // Re-derives the mode as OnStartMatch does, flags the next full redraw as fast, reloads the
    // position under mode 2, and restores gameOver and the last-move markers from the server data.
    if (data != null && data["fen"] != null) {
      string fen = (string)data["fen"];
      NetworkService ns = NetworkService.GetInstance();
      Setting.GameMode = ns.thisPlayerPlayRed ? 3 : 4;
      if (isViewer) {
        Setting.GameMode = 2;
        Setting.ViewerData["uid1"] = data["uid1"];
        Setting.ViewerData["uid2"] = data["uid2"];
        Setting.ViewerData["fen"] = data["fen"];
      }
      forceSetBoard = true;
      engine.setGameMode(2);
      engine.loadGame(fen);
      engine.setGameMode(Setting.GameMode);
      gameOver = data["gameOver"].AsBool;
      if (data["lastMove"] != null) {
        SetSelect(data["lastMove"].AsInt);
      }
      else {
        SelectFrom.SetActive(false);
        SelectTo.SetActive(false);
      }
      SetFlag(Setting.GameMode);
    }
  }

  protected void MakeMove(int move) {
    // In a challenge, a move equal to the next scripted one is played together with the scripted
    // reply, advancing numberOfMoves by two, for example from 7 to 9. Any other move goes to the
    // engine normally.
    if (isChallenge) {
      bool passedMove = false;
      if (numberOfMoves < challengeMoves.Count &&
          challengeMoves[numberOfMoves].AsInt == move) {
        passedMove = true;
        int mode = engine.getGameMode();
        // Both moves are forced while the engine is in mode 2, and the saved mode is restored
        // afterwards.
        engine.setGameMode(2);
        engine.makeMove(move);
        numberOfMoves++;
        if (numberOfMoves < challengeMoves.Count) {
          engine.makeMove(challengeMoves[numberOfMoves].AsInt);
          numberOfMoves++;
        }
        engine.setGameMode(mode);
      }
      if (!passedMove) {
        engine.makeMove(move);
      }
    }
    else {
      // Online players send the move to the server and also play it locally at once; an error
      // reply carries the server's state, which SyncData applies.
      if (isOnline && !isViewer) {
        NetworkService.GetInstance().MakeMove(move, 
          delegate(bool err, JSONNode data) {
            if (err) {
              // Out of sync fen, need to fix
              SyncData(data);
            }
          }
        );
        turnCount = 0; // Assume that move was accepted
      }
      engine.makeMove(move);
    }
    clearPossibleMove();
  }

  public void Undo() {
    // Undo and Redo work offline only and wait while the board or the engine is busy.
    if (!isOnline && !busy && !engine.isThinking()) {
      engine.undoMove();
    }
  }

  public void Redo() {
    if (!isOnline && !busy && !engine.isThinking()) {
      engine.redoMove();
    }
  }

  public void ReMatch() {
    // Online, an opponent who has left ends the session. Otherwise the server is asked for a
    // rematch, and on success the player waits up to 60 seconds while ready is sent again.
    if (isOnline) {
      if (onlinePlayerLeft) {
        GameOverDialog.gameObject.SetActive(false);
        InfoDialog.Hide();
        InfoDialog.SetTitle(Localization.Get("playerNotReady"));
        InfoDialog.SetContent(Localization.Get("playerNotReadyMsg"));
        InfoDialog.AddButton("Ok", delegate() {
          InfoDialog.Hide();
          busyCount += 1;
          GameContainer.ToMenuForce();
        }, true);
        InfoDialog.Show();
      }
      else {
        GameOverDialog.gameObject.SetActive(false);
        NetworkService.GetInstance().ReMatch(delegate(bool err, string msg) {
          if (err) {
            InfoDialog.Hide();
            InfoDialog.SetTitle(Localization.Get ("rematch"));
            InfoDialog.SetContent(Localization.Get ("playerNotReadyMsg"));
            InfoDialog.AddButton("Ok", delegate() {
              InfoDialog.Hide();
              busyCount += 1;
              GameContainer.ToMenuForce();
            }, true);
            InfoDialog.Show();
          }
          else {
            startMatch = false;
            gameOver = false;
            turnCount = 0;
            InfoDialog.Hide();
            InfoDialog.SetTitle(Localization.Get ("rematch"));
            InfoDialog.SetContent(Localization.Get ("playerWaitingMsg"));
            InfoDialog.AddButton(Localization.Get ("quitGame"), delegate() {
              busyCount += 1;
              GameContainer.ToMenuForce();
            });
            InfoDialog.SetTimeOut(60, delegate() {
              busyCount += 1;
              GameContainer.ToMenuForce();
            });
            InfoDialog.Show();
            NetworkService.GetInstance().ClientReady();
          }
        });
      }
    }
    else {
      // Challenges reload the saved position and reset the script index; turns left becomes
      // challengeMoves.Count minus that index, so 12 minus 7 gives 5.
      if (isChallenge) {
        engine.loadGame(challengeFen);
        SetProfile();
        Setting.FastPieceAnimation = false;
        numberOfMoves = savedNumberOfMoves;
        startMoveNumber = 0;
        OnlineControl.SetNumberOfTurnToWin(challengeMoves.Count - numberOfMoves);
      }
      else {
        busyCount += 0.5f;
        engine.setGameMode(2);
        engine.newGame();
        engine.setGameMode(Setting.GameMode);
        SetFlag(Setting.GameMode);
      }
      GameOverDialog.gameObject.SetActive(false);
    }
    // In every case the selection and last-move markers are cleared.
    clearPossibleMove();
    SelectFrom.SetActive(false);
    SelectTo.SetActive(false);
  }

  public bool CanDragPiece(Piece p) {
    // Dragging needs a non-viewer, non-bot board with an idle engine on the human side's turn. In
    // mode 2 either color may move on its own turn; otherwise red pieces move in modes 0 and 3 and
    // black pieces in modes 1 and 4.
    if (!isViewer && !botMode && !engine.isThinking() && engine.isHumanToMove() && !busy) {
      int gameMode = engine.getGameMode();
      if (gameMode == 2) {
        if (engine.isRedTurn() && p.IsRedPiece() || 
          !engine.isRedTurn() && p.IsBlackPiece()) {
          return true;
        }
        return false;
      }
      if (p.IsRedPiece()) {
        if (gameMode == 0 ||
        gameMode == 3) {
          return true;
        }
      }
      if (p.IsBlackPiece()) {
        if (gameMode == 1 ||
        gameMode == 4) {
          return true;
        }
      }
    }
    return false;
  }

  public void PieceReposition(Piece p) {
    // Snaps the piece back to the position of the cell it still occupies.
    Vector3 pos = boardData.GetPositionFromIndex(p.Index);
    p.gameObject.transform.localPosition = pos;
  }

  public void ClaimWin() {
    // Online only: sends the claim, records it as pending in sentClaim, and disables claims until
    // SetTurnStatus enables them again.
    if (isOnline) {
      NetworkService.GetInstance().Claim(EngineConstant.CLAIM_WIN, ClaimSendResult);
      sentClaim = EngineConstant.CLAIM_WIN;
      OnlineControl.SetEnableClaim(false);
    }
  }

  public void ClaimDraw() {
    if (isOnline) {
      NetworkService.GetInstance().Claim(EngineConstant.CLAIM_DRAW, ClaimSendResult);
      sentClaim = EngineConstant.CLAIM_DRAW;
      OnlineControl.SetEnableClaim(false);
    }
  }

  public void ClaimLose() {
    if (isOnline) {
      NetworkService.GetInstance().Claim(EngineConstant.CLAIM_LOSE, ClaimSendResult);
      sentClaim = EngineConstant.CLAIM_LOSE;
      OnlineControl.SetEnableClaim(false);
    }
  }

  private void ClaimSendResult(bool err, string msg) {
    // Ignored once the game-over dialog is visible. claim holds the last accepted claim and
    // sentClaim the pending one: an error rolls sentClaim back to claim, and success promotes
    // sentClaim to claim.
    if (GameOverDialog.gameObject.activeSelf) {
      return; // Game is over
    }
    if (err) {
      sentClaim = claim;
      InfoDialog.Hide ();
      InfoDialog.SetTitle (Localization.Get ("error"));
      InfoDialog.SetContent (Localization.Get ("claimFail"));
      InfoDialog.SetTimeOut (10, null);
      InfoDialog.Show ();
    }
    else {
      claim = sentClaim;
      InfoDialog.Hide ();
      InfoDialog.SetTitle (Localization.Get ("info"));
      InfoDialog.SetContent (Localization.Get ("claimSuccess"));
      InfoDialog.SetTimeOut (10, null);
      InfoDialog.Show ();
    }
  }

  void Update () {
    // Online players count turn time only while a match runs and is not over; before the match
    // starts, the server is asked for readiness every 10 seconds.
    if (isOnline && !isViewer) {
      if (startMatch) {
        if (turnCount < Setting.TURN_TIME_OUT) {
          if (!gameOver) {
            turnCount += Time.deltaTime;
            if (turnCount >= Setting.TURN_TIME_OUT) {
              // After a report, the counter is set 10 seconds short of the limit. With a 30-second
              // limit it sits at 20 and reports again 10 seconds later unless a move resets it.
              turnCount = Setting.TURN_TIME_OUT - 10;
              NetworkService.GetInstance().ReportMoveTimeOut();
            }
          }
        }
      }
      else {
        readyCount += Time.deltaTime;
        if (readyCount > 10) {
          readyCount = 0;
          NetworkService.GetInstance ().AskForReady ();
        }
      }
    }
    // The network service and the engine are both pumped from this frame loop.
    NetworkService.GetInstance().Update();
    // busyCount counts down in seconds, and busy stays true until it reaches zero, blocking moves,
    // drags, undo and redo.
    if (busyCount > 0) {
      busy = true;
      busyCount -= Time.deltaTime;
      if (busyCount <= 0) {
        busyCount = 0;
        busy = false;
      }
    }
    engine.update();
  }

  /// <summary>
  /// Piece whose destinations are currently marked, or null.
  /// </summary>
  private Piece selectedPiece;

  /// <summary>
  /// claim is the last claim the server accepted, and sentClaim is the one awaiting a reply.
  /// </summary>
  private int claim = 0, sentClaim = 0;
  /// <summary>
  /// Seconds since the last readiness request.
  /// </summary>
  private float readyCount = 0;

  /// <summary>
  /// Reused by SetSelect to decode packed moves.
  /// </summary>
  private Move tempMove = new Move();

  /// <summary>
  /// Seconds of queued animation: each new animation waits this long and then extends it.
  /// </summary>
  private float busyCount = 0;
  private bool busy = false;
}
