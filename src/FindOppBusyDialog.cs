/*
 * Busy overlay counting lifeTime down from Show's limit in Update. At zero it calls OnTimeOut, and
 * then Hide zeroes the timer and clears the callback. Showing it while already visible only
 * restarts the countdown.
 */
using UnityEngine;
using System;

public class FindOppBusyDialog : MonoBehaviour
{
    public UILabel TitleLb;

    public TweenRotation IndicatorRotation;

    public TweenPosition IndicatorPosition;

    public GameObject BusyBg;

    public Action OnTimeOut;

    /// <summary>
    /// If the object starts active without a call to Show, this initial value makes it hide itself
    /// after five seconds.
    /// </summary>
    private float lifeTime = 5;

    public void Show(float timeLimit = 30)
    {
        lifeTime = timeLimit;
        if (!gameObject.activeSelf)
        {
            gameObject.SetActive(true);
            IndicatorRotation.ResetToBeginning();
            IndicatorPosition.ResetToBeginning();
        }
    }
    
    public void Hide()
    {
        lifeTime = 0;
        gameObject.SetActive(false);
        OnTimeOut = null;
    }

    void Update()
    {
        if (lifeTime > 0)
        {
            lifeTime -= Time.deltaTime;

            if (lifeTime <= 0)
            {
                lifeTime = 0f;
                if (OnTimeOut != null)
                    OnTimeOut();

                Hide();
            }
        }
    }
}
