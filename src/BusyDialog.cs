/*
 * Busy overlay with a countdown. Show starts the countdown and resets the indicator tweens if the
 * object was inactive, and Update counts lifeTime down each frame. At zero it calls OnTimeOut,
 * then Hide, which clears that callback.
 */
using UnityEngine;
using System;

public class BusyDialog : MonoBehaviour
{
    public UILabel TitleLb;
    public TweenRotation IndicatorRotation;
    public TweenPosition IndicatorPosition;
    public GameObject BusyBg;
    public GameObject Splash;
    public Action OnTimeOut;

    private float lifeTime = 1f;

    public void Show(float timeLimit = 30)
    {
        lifeTime = timeLimit;
        // When already visible, Show only restarts the countdown and title; the tweens and layout
        // are left as they are.
        if (!gameObject.activeSelf)
        {
            gameObject.SetActive(true);
            IndicatorRotation.ResetToBeginning();
            IndicatorPosition.ResetToBeginning();

            NetworkService service = NetworkService.GetInstance();
            // The splash layout is chosen when Splash is assigned and any of the three session
            // checks fails.
            if (Splash != null && (Setting.SessionTicket == null || !service.IsLogin || !service.HasPomelo()))
            {
                Splash.SetActive(true);
                BusyBg.transform.localPosition = new Vector3(0, -224, 0);
            }
            else
            {
                if (Splash != null)
                    Splash.SetActive(false);
                BusyBg.transform.localPosition = new Vector3(0, 0, 0);
            }


        }

        SetTitle("Loading...");
    }

    public void Hide()
    {
        // Zeroing lifeTime stops the countdown in Update until the next Show.
        lifeTime = 0;
        gameObject.SetActive(false);
        if (Splash != null)
            Splash.SetActive(false);
        OnTimeOut = null;
    }

    public void SetTitle(string title)
    {
        TitleLb.text = title;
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
