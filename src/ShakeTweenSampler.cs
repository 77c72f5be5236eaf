/*
 * Keeps one looping DOTween shake going and exposes its current offset through shakePosition for
 * any reader. initialize must run before the offset moves, and dispose kills the tween.
 */
using UnityEngine;
using DG.Tweening;

public class ShakeTweenSampler
{
    //This is the main shakeTween that all Objects use when taking damage
    private Vector3 _shakePosition;

    private Tweener shakeTweener;


    public Vector3 shakePosition { get => _shakePosition; set => _shakePosition = value; }

    public void initialize()
    {
        shakePosition = Vector3.zero;
        // Shake lasting 0.5/0.05 = 10 s, strength 0.05 and 40 vibrato, looped without end by
        // SetLoops(-1) until dispose.
        shakeTweener = DOTween.Shake(
                () => shakePosition,
                x => shakePosition = x,
                0.5f / 0.05f,
                0.05f,
                40
            ).SetLoops(-1); 
    }


    public void dispose()
    {
        if (shakeTweener != null)
        {
            shakeTweener.Kill();
            shakeTweener = null;
        }
    }
}
