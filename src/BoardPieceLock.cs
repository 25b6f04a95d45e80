/*
 * Locks a board-piece choice until Setting.score reaches UnlockScore, rechecking each time the
 * object is enabled. lockBg's active state is the locked flag.
 */
using UnityEngine;

public class BoardPieceLock : MonoBehaviour
{
		public int UnlockScore;
		public GameObject lockBg;
		public GameObject theLock;
	
		void OnEnable()
		{
				Verify ();
		}
	
		public void Verify()
		{
				// With UnlockScore 100, a score of 100 unlocks; 99 stays locked.
				SetLock (UnlockScore > Setting.score);
		}
	
		public void SetLock (bool isLock)
		{
				lockBg.SetActive (isLock);
				theLock.SetActive (isLock);
		}
	
		public bool IsLock ()
		{
				return lockBg.activeSelf;
		}
}
