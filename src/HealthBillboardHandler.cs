/*
 * Billboard for a delayed powerup. While its delayTime counts down, a white timer shows the
 * remaining delay. Once the delay reaches zero, the timer is hidden and the billboard narrows. The
 * icon shows while off screen, and on screen only while the delay remains. model must already hold
 * a BasePowerupModel when Awake runs, since the timer is set from it there.
 */
using UnityEngine;
using UnityEngine.UI;

public class HealthBillboardHandler : GenericBillboardHandler {
    private Transform icon;
	private Transform timer;

	private bool spawned;

    protected override void Awake() {
	    base.Awake();

		icon = transform.Find("Icon");
		timer = transform.Find("Timer");

	    var timerHandler = timer.GetComponent<TimerHandler>();
	    timer.gameObject.SetActive(true);
	    timerHandler.setRemainingTime(((BasePowerupModel) model).delayTime);
	    timerHandler.setFontColor(Color.white);

	    targetOffset = new Vector3(0, 2, 0);
    }

    protected override void Update()
    {
        base.Update();

        var healthModel = (BasePowerupModel)model;

        // The activeSelf check makes the shrink run only once, because the timer is hidden inside
        // the same branch.
        if (healthModel.delayTime <= 0 && timer.gameObject.activeSelf){
            timer.gameObject.SetActive(false);

            var rectTransform = transform.GetComponent<RectTransform>() ;
            var anchoredPosition = rectTransform.anchoredPosition;

            // Keeps the vertical offsets and puts the horizontal ones 10 units either side of the
            // anchored x: an x of 50 gives 40 and 60.
            rectTransform.offsetMin = new Vector2(anchoredPosition.x - 10, rectTransform.offsetMin.y);
            rectTransform.offsetMax = new Vector2(anchoredPosition.x + 10, rectTransform.offsetMax.y);
        }
    }

    protected override Transform assignTargetTransform() {
	    return modelTransform;
    }

    protected override void handlePositionInsideScreen(bool inside) {
	    var healthModel = (BasePowerupModel)model;

	    icon.GetComponent<Image>().enabled = !inside || healthModel.delayTime > 0;
    }
}
