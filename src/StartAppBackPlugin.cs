/*
 * Loads a StartApp ad at start. When Escape is released and the wrapper's onBackPressed returns
 * false, it quits the application.
 */
using UnityEngine;

public class StartAppBackPlugin : MonoBehaviour {
	

	// Use this for initialization
	void Start () {
		StartApp.StartAppWrapper.loadAd();

	}

	void Update(){
		if (Input.GetKeyUp(KeyCode.Escape)){
			if(!StartApp.StartAppWrapper.onBackPressed(gameObject.name)){
				exit();
			};

    	}
	}


  void exit(){
    Application.Quit();
  }


}
