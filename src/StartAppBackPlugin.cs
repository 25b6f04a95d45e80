using UnityEngine;

public class StartAppBackPlugin : MonoBehaviour {
	

	// Use this for initialization
	void Start () {
		StartApp.StartAppWrapper.loadAd();

	}

	void Update(){
		if (Input.GetKeyUp(KeyCode.Escape)){
			string method_name = this.gameObject.name;
			// The object's name is passed to the plugin, and the app quits when the plugin returns
			// false.
			if(!StartApp.StartAppWrapper.onBackPressed(method_name)){
				exit();
			};

    	}
	}


  void exit(){
    Application.Quit();
  }


}
