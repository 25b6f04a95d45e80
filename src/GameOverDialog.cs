/*
 * Shows the end-of-game message, win animation and sound for a result. SetResult picks all three
 * from the result. It uses PlayerPlayRed and, in viewer mode, the ViewerWin and ViewerLose names,
 * which callers must set beforehand. CloseDialog then hides the dialog for viewers or loads the
 * Menu scene for everyone else.
 */
using UnityEngine;

public class GameOverDialog : MonoBehaviour
{
	public UILabel Title;
	public UILabel Content;
	public WinEffect WinEffect;
	[HideInInspector]
	public bool PlayerPlayRed;
	public AudioSource WinSound;
	public AudioSource DrawSound;
	public AudioSource LoseSound;
	
	public GameObject OkBtn;
	public GameObject RematchBtn;
	[HideInInspector]
	public string ViewerWin;
	[HideInInspector]
	public string ViewerLose;
		
	public enum GameResult {
		Win, Draw, Lose, PvPRedWin, PvPBlackWin, ChallengeFail, Undefined
	}
	
	public void SetResult(GameResult result)
	{
		// Viewers get no rematch, so the OK button is moved to x = 0 and keeps its y and z.
		if(Setting.IsViewer) //Viewer Mode
		{
			RematchBtn.SetActive(false);
			Vector3 tmp = OkBtn.transform.localPosition;
			OkBtn.transform.localPosition = new Vector3(0f, tmp.y, tmp.z);
		}
	
		switch(result)
		{
		case GameResult.Win:
			WinEffect.SetRedWin(PlayerPlayRed);
			WinEffect.Start();
			if (Setting.IsViewer)
			{
				// The localized viewerWin text is formatted with ViewerWin as argument 0 and
				// ViewerLose as argument 1.
				Content.text = string.Format(Localization.Get("viewerWin"), ViewerWin, ViewerLose);
			} else {
				Content.text = Localization.Get("youWin");
			}
			WinSound.Play();
			break;
		case GameResult.Draw:
			WinEffect.Hide();
			Content.text = Localization.Get("youDraw");
			DrawSound.Play();
			break;
		case GameResult.Lose:
			WinEffect.Hide();
			Content.text = Localization.Get("youLose");
			LoseSound.Play();
			break;
		case GameResult.PvPRedWin:
			Content.text = Localization.Get("redWin");
			WinEffect.SetRedWin(true);
			WinEffect.Start();
			WinSound.Play();
			break;
		case GameResult.PvPBlackWin:
			Content.text = Localization.Get("blackWin");
			WinEffect.SetRedWin(false);
			WinEffect.Start();
			WinSound.Play();
			break;
		case GameResult.ChallengeFail:
			WinEffect.Hide();
			Content.text = Localization.Get("challengeFail");
			LoseSound.Play();
			break;
		// Undefined only sets the text; it leaves WinEffect and the sounds as they were.
		case GameResult.Undefined:
			Content.text = Localization.Get("undefinedResult");
			break;
		}
	}
	
	public void CloseDialog()
	{
		if(Setting.IsViewer)
		{
			gameObject.SetActive(false);
		} else {
			Application.LoadLevel("Menu");
		}
	}
}
