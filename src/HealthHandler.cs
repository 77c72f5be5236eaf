/*
 * Health pickup whose child 0 bobs up and down forever through a chain of eased tweens, each of
 * which starts the next on completion. Activation raises the top of the bob to 0.4 and ramps the
 * spin multiplier from 1 to 2.5 over three seconds. Deactivation lowers the top to 0.25. Release
 * kills both tweens and resets the spin and child 1 so the pooled object starts clean.
 */
using DG.Tweening;
using UnityEngine;

public class HealthHandler : AbstractPowerupHandler
{
    public AudioClip ambienceOrigin;
    /// <summary>
    /// Read by the base class through getRotationMultiplier; rotationTweener drives it while
    /// active.
    /// </summary>
    private float rotationMultiplier = 1.0f;
    private float lowerY = 0.1f;
    private float upperY;
    private float previousTargetY;
    private Tweener tweener;
    private Tweener rotationTweener;
    private static float speed = 1.0f;


    public override void activate()
    {
        base.activate();

        upperY = 0.4f;
        rotationTweener = DOTween.To(x => rotationMultiplier = x, rotationMultiplier, 2.5f, 3.0f);
        changeDirection();
    }


    public override void release()
    {
        // The spin tween is killed first, so it cannot raise the reset multiplier again.
        if (rotationTweener != null)
        {
            rotationTweener.Kill();
            rotationTweener = null;
        }
        rotationMultiplier = 1.0f;
        transform.GetChild(1).gameObject.SetActive(true);

        if (tweener != null)
        {
            tweener.Kill();
            tweener = null;
        }

        base.release();
    }


    protected override void start()
    {
        base.start();

        // Starting at lowerY makes the first changeDirection head for upperY.
        previousTargetY = lowerY;
        Vector3 localPosition = transform.GetChild(0).localPosition;
        localPosition.y = previousTargetY;
        transform.GetChild(0).localPosition = localPosition;

        AudioSource audioSource = GetComponent<AudioSource>();
        audioSource.clip = ambienceOrigin;
        audioSource.loop = true;
        audioSource.Play();

        // A queue of 3001 draws this mesh after objects in Unity's default transparent queue
        // (3000).
        transform.GetChild(0).GetChild(0).gameObject.GetComponent<MeshRenderer>().material.renderQueue = 3001;
    }


    protected override void destroy()
    {
        throw new System.Exception("health cannot be destroyed");
    }


    protected override void pick()
    {
        base.pick();

        transform.GetChild(1).gameObject.SetActive(false);
    }


    protected override void deactivate()
    {
        base.deactivate();
        upperY = 0.25f;
        changeDirection();
    }


    protected override float getRotationMultiplier()
    {
        return rotationMultiplier;
    }


    private void changeDirection()
    {
        if (tweener != null)
        {
            tweener.Kill();
        }

        // Targets alternate; ratio scales the tween time by the share of distance left. Example:
        // at y=0.3 after the last target 0.4, the new target is 0.1 and ratio = 0.2/0.3 ≈ 0.67,
        // giving about 0.67 s at speed 1.
        float targetY = previousTargetY == lowerY ? upperY : lowerY;
        float ratio = Mathf.Abs((targetY - transform.GetChild(0).localPosition.y) / (targetY - previousTargetY));
        previousTargetY = targetY;
        // OnComplete calls changeDirection again, so bobbing goes on until release kills the
        // tweener.
        tweener = transform.GetChild(0).DOLocalMoveY(
            targetY,
            ratio * speed
        ).SetEase(Ease.InOutSine).OnComplete(
            changeDirection
        );
    }
}
