/*
 * Powerup pickup that plays particles on destruction and pops its mesh child back to full scale
 * with an elastic ease when activated. On deactivation it jumps the mesh from the drop origin in
 * the model to its cell centre. The jump time grows with distance and it plays the lose sound.
 */
using DG.Tweening;
using UnityEngine;

public class PowerupHandler : AbstractPowerupHandler
{
    public AudioClip loseSoundOrigin;

    public override void release()
    {
        transform.GetChild(1).gameObject.SetActive(false); //Particlesystem holder

        base.release();
    }


    protected override void destroy()
    {
        /* Gets rid of the PowerUp after getting destroyed*/
        transform.GetChild(0).gameObject.SetActive(false);

        // Clears any idle rotation so the particles play upright.
        transform.GetChild(1).rotation = Quaternion.identity;/*Resets the idle Rotation*/
        transform.GetChild(1).gameObject.SetActive(true);

        // The object stays until its particle effect has run once.
        destroyDuration = transform.GetChild(1).GetChild(0).GetComponent<ParticleSystem>().main.duration;
    }


    public override void activate()
    {
        base.activate();

        transform.GetChild(0).localScale = new Vector3(0.65f, 0.65f, 0.65f);
        transform.GetChild(0).DOScale(Vector3.one, 1.0f).SetEase(Ease.OutElastic);
    }


    protected override void deactivate()
    {
        base.deactivate();

        PowerupModel powerupModel = (PowerupModel)model;
        // Offset from the cell centre to the point the powerup drops from; zero means nothing to
        // animate.
        Vector3 position = new Vector3(
            powerupModel.originX - (model.j + 0.5f),
            0.0f,
            powerupModel.originY - (model.i + 0.5f)
        );
        if (position.magnitude > 0.0f)
        {
            transform.GetChild(0).localPosition = position;
            transform.GetChild(0).localScale = new Vector3(0.65f, 0.65f, 0.65f);

            // Time grows with distance by the metadata ratio, and the jump height equals the
            // distance; e.g. a 2-unit drop with ratio 0.3 takes 0.6 s.
            float duration = position.magnitude * metadataModel.powerupDropDistanceToTimeRatio;
            Sequence sequence = DOTween.Sequence();
            sequence.Insert(
                0.0f,
                transform.GetChild(0).DOLocalJump(
                    Vector3.zero, position.magnitude, 1, duration
                ).SetEase(Ease.Linear)
            );
            sequence.Insert(
                0.0f,
                transform.GetChild(0).DOScale(Vector3.one, duration).SetEase(Ease.OutElastic)
            );

            AudioSource audioSource = GetComponent<AudioSource>();
            audioSource.Stop();
            audioSource.clip = loseSoundOrigin;
            audioSource.Play();
        }
    }
}
