/*
 * Splash-screen MonoBehaviour whose ToMenu coroutine waits splashTime seconds.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;

public class Splash : MonoBehaviour {
	private float splashTime = 3; //second

	// Use this for initialization
	void Start () {
	
	}

	IEnumerator ToMenu () {
  	yield return new WaitForSeconds(splashTime);
	}

	public void TurnOff(){
	}

}
