/*
 * Shows exactly one of three status indicators. SetState hides all three, then shows Thinking,
 * Waiting or Danger for the Thinking, Waiting or Checked status. Start shows Waiting.
 */
using UnityEngine;

public class PlayerStatusController : MonoBehaviour {
	public GameObject Thinking;
	public GameObject Waiting;
	public GameObject Danger;
	
	// Use this for initialization
	void Start () {
		SetState(Profile.PlayerStatus.Waiting);
	}
	
	public void SetState(Profile.PlayerStatus status)
	{
		Thinking.SetActive(false);
		Waiting.SetActive(false);
		Danger.SetActive(false);
		
		switch(status)
		{
		case Profile.PlayerStatus.Thinking:
			Thinking.SetActive(true);
			break;
		case Profile.PlayerStatus.Waiting:
			Waiting.SetActive(true);
			break;
		case Profile.PlayerStatus.Checked:
			Danger.SetActive(true);
			break;
		}
	}
}
