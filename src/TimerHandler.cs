/*
 * Counts a remaining time down and shows it as mm:ss, or :ss, in the first child's text, hiding
 * its object once it reaches zero.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TimerHandler : MonoBehaviour
{
    /// <summary>
    /// Text object.
    /// </summary>
    TextMeshProUGUI timeText;

    /// <summary>
    /// Remaining time for timer.
    /// </summary>
    private float remainingTime;

    /// <summary>
    /// Timestamp of previous update call.
    /// </summary>
    private float previousTimestamp;

    /// <summary>
    /// Whether to show minutes or not.
    /// </summary>
    private bool showMinutes;

    public void setRemainingTime(float remainingTime)
	{
		this.remainingTime = remainingTime;

		// Resetting the reference timestamp keeps earlier time from being subtracted; since
		// showMinutes returns to true, setShowMinutes must be called after this to hide minutes.
		previousTimestamp = Utils.getTimestamp();
		showMinutes = true;
	}

    public void setFontSize(int fontSize)
    {
        timeText.fontSize = fontSize;
    }

    public void setFontColor(Color fontColor)
    {
        timeText.color = fontColor;
    }

    public void setShowMinutes(bool showMinutes)
    {
        this.showMinutes = showMinutes;
    }

	private void Awake()
    {
        timeText = transform.GetChild(0).GetComponent<TextMeshProUGUI>();
    }

	private void Update()
	{
		float currentTimestamp = Utils.getTimestamp();
		// Each call subtracts the time since the previous call, measured with Utils.getTimestamp.
		float differenceTimestamp = currentTimestamp - previousTimestamp;
		previousTimestamp = currentTimestamp;
		remainingTime -= differenceTimestamp;

		if (remainingTime <= 0)
		{
			transform.gameObject.SetActive(false);
			// Disabling the component stops further Update calls.
			enabled = false;
			return;
		}

		// For 125.7 s, minutes is 2 ("02") and 125.7 % 60 truncates to 5 ("05"), giving "02:05".
		int minutes = (int)(remainingTime / 60);
		string minutesString = showMinutes ? (minutes < 10 ? "0" : string.Empty) + minutes : string.Empty;

        int seconds = (int)(remainingTime % 60);
        string secondsString = (seconds < 10 ? "0" : string.Empty) + seconds;

        timeText.text = minutesString + ":" + secondsString;
	}
}
