/*
 * MonoBehaviour whose Test method writes a fixed line to the Unity log.
 */
using UnityEngine;

public class ButtonTest : MonoBehaviour {

    public void Test()
    {
        Debug.Log("Ha Ha");
    }
}
