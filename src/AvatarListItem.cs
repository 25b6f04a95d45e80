/*
 * Shows or hides the lock overlay on an avatar entry; lockBg's active state is the locked flag
 * that IsLock reads back.
 */
using UnityEngine;

public class AvatarListItem : MonoBehaviour
{
	public GameObject lockBg;
	public GameObject theLock;

	public void SetLock(bool isLock)
	{
		lockBg.SetActive(isLock);
		theLock.SetActive(isLock);
	}

	public bool IsLock()
	{
		return lockBg.activeSelf;
	}
}
