/*
 * In the web player only the easy difficulty option stays visible. On other platforms all three
 * options keep their scene state.
 */
using UnityEngine;

public class NewGameControl : MonoBehaviour {

	public GameObject EasyDiffcult;
	public GameObject MediumDiffcult;
	public GameObject HardDiffcult;

	// Use this for initialization
	void Start () {
		if (Application.isWebPlayer) {
			EasyDiffcult.SetActive(true);
			MediumDiffcult.SetActive(false);
			HardDiffcult.SetActive(false);
		}
	}
}
