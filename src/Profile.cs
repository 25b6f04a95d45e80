/*
 * One player's panel: name, side, status text and a per-turn countdown. SetClock sets the starting
 * seconds, and StartClock runs the clockCount coroutine. Each second it updates the label and a
 * colored avatar mask. StopClock ends the countdown, and when the count reaches zero, OnTimeOut is
 * called.
 */
using UnityEngine;
using System.Collections;

public class Profile : MonoBehaviour {
	public enum PlayerStatus {
		Thinking, Waiting, Checked
	};
	
	public const string RED_KING = "RedKing";
	public const string BLACK_KING = "BlackKing";
	
	[HideInInspector]
	public string TheUID;
	public UISprite Avatar;
	public UISprite Piece;
	public UILabel Name;
	public UILabel Status;
	public UILabel Clock;
	public UISprite AvatarMask;
	public UIButton Chat;
	public UIButton AddFriend;
	
	/// <summary>
	/// Shared by all instances: the strings "0" to "60", built once in Awake so each tick reuses a
	/// string instead of formatting a number.
	/// </summary>
	private static string[] times = null;
	private PlayerStatus status;
	public AudioSource WarningSound;
	public bool PlayerPanel;
	[HideInInspector]
	public System.Action OnTimeOut;
	
	int time = 60;
	/// <summary>
	/// second is the starting value from SetClock; time is the count left in the running clock.
	/// </summary>
	int second = 60;
	bool running = false;
	bool stop = false;
    [HideInInspector]
	public bool IsRed = false;

	Coroutine currentRoutine;
	
	void Awake()
	{
		if(times == null)
		{
			times = new string[61];
			for(int i = 0; i < times.Length; i++)
			{
				times[i] = i.ToString();
			}
		}
	}
    
	public void SetUID(string uid)
	{
		TheUID = uid;
	}
	
	public void SetName(string name)
	{
		Name.text = name;
	}
	
	public void SetStatus(PlayerStatus stat)
	{
		status = stat;
		switch(stat)
		{
		case PlayerStatus.Checked:
			Status.text = Localization.Get("checked");
			break;
		case PlayerStatus.Thinking:
			Status.text = Localization.Get("thinking");
			break;
		case PlayerStatus.Waiting:
			Status.text = Localization.Get("waiting");
			break;
		}
	}
	
	public void SetSide(bool red)
	{
		if(red)
		{
			Piece.spriteName = RED_KING;
		} 
		else
		{
			Piece.spriteName = BLACK_KING;
		}
		IsRed = red;
	}
	
	public PlayerStatus GetStatus()
	{
		return status;
	}
	
	public void SetClock(int second)
	{
		// Clamped to 0..60, the range of times; for example, 75 becomes 60. Zero shows "inf", and
		// StartClock will not run with it.
		if(second < 0)
		{
			second = 0;
		}
		else if(second > 60)
		{
			second = 60;
		}
		
		this.second = second;
		this.time = second;
		Clock.color = new Color(1f, 0.94901960784313725490196078431373f, 0.6745098039215686274509803921569f);
		if(second == 0)
		{
			Clock.text = "inf";
		}
		else
		{
			Clock.text = times[second];
		}
		// The mask shrinks and moves from green toward red as seconds fall. For example, with a
		// TURN_TIME_OUT of 60, 30 seconds gives a fill of 0.5 and a color halfway between.
		float factor = ((float)second / (float)Setting.TURN_TIME_OUT);
		AvatarMask.fillAmount = factor;
		AvatarMask.color = Color.Lerp(Color.red, Color.green, factor);
		AvatarMask.alpha = 0.85f;
	}
	
	public void StartClock()
	{
		if(!running && second > 0)
		{
			running = true;
			time = second;
			stop = false;
			
			Clock.color = new Color(1f, 0.94901960784313725490196078431373f, 0.6745098039215686274509803921569f);
			Clock.text = times[second];
			AvatarMask.gameObject.SetActive(true);
			
			float factor = 1f;
			AvatarMask.fillAmount = factor;
			AvatarMask.color = Color.Lerp(Color.red, Color.green, factor);
			AvatarMask.alpha = 0.85f;
			
			// Any earlier countdown is stopped, so two coroutines never tick the same clock.
			if(currentRoutine != null)
			{
				StopCoroutine(currentRoutine);
				currentRoutine = null;
			}
			currentRoutine = StartCoroutine(clockCount());
		}
	}
	
	public void StopClock()
	{
		if(running)
		{
			running = false;
			// stop makes a countdown that resumes after its one-second wait exit without ticking.
			stop = true;
			
			AvatarMask.gameObject.SetActive(false);

			if(currentRoutine != null)
			{
				StopCoroutine(currentRoutine);
				currentRoutine = null;
			}
		}
	}
	
	IEnumerator clockCount()
	{
		while(running)
		{
			yield return new WaitForSeconds(1);
			if(stop)
			{
				yield break;
			}
			time--;
			Clock.text = times[time];
			
			// Below 10 seconds the label turns red, and only a panel with PlayerPanel set plays
			// the warning sound on each tick.
			if(time < 10)
			{
				Clock.color = Color.red;
				if(PlayerPanel)
				{
					WarningSound.Play();
				}
			}
			
			float factor = ((float)time / (float)Setting.TURN_TIME_OUT);
			AvatarMask.fillAmount = factor;
			AvatarMask.color = Color.Lerp(Color.red, Color.green, factor);
			AvatarMask.alpha = 0.85f;
			
			if(time == 0)
			{
				StopClock();
				if(OnTimeOut != null)
				{
					OnTimeOut.Invoke();
				}
			}
		}
	}
}
