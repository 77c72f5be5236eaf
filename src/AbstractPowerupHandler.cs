/*
 * Drives a powerup's visible first child. start shows it at quarter alpha when the model has a
 * positive delay and otherwise fades it in. Update spins it each frame. pick plays the collect
 * clip once, hides the child and sets destroyDuration to the clip's length. release shows the
 * child again.
 */
using DG.Tweening;
using UnityEngine;

/// <summary>
/// Base class for handling game powerup objects.
/// </summary>
public abstract class AbstractPowerupHandler : GameObjectHandler {

  /// <summary>
  /// Degrees per second around local Y; a 0.5 s frame at multiplier 1 turns the child 30 degrees.
  /// </summary>
  const float rotationRate = 60.0f;

  public AudioClip collectSoundOrigin;

  public override void activate() {
    transform.GetChild(0).GetComponent<MeshRenderer>().material.DOFade(1, 0.5f);
  }

  public override void release() {
    transform.GetChild(0).gameObject.SetActive(true);
    base.release();
  }

  protected override void start() {
    // Requires a BasePowerupModel; a zero or negative delay activates at once.
    if (((BasePowerupModel)model).delayTime > 0.0f) {
      deactivate();
    } else {
      activate();
    }
  }

  protected override void pick() {
    var source = GetComponent<AudioSource>();
    source.Stop();
    source.clip = collectSoundOrigin;
    source.loop = false;
    source.Play();

    transform.GetChild(0).gameObject.SetActive(false);
    destroyDuration = collectSoundOrigin.length;
  }

  protected override void Update() {
    var localEulerAngles = transform.GetChild(0).localRotation.eulerAngles;
    localEulerAngles.y += Time.deltaTime * rotationRate * getRotationMultiplier();
    transform.GetChild(0).localRotation = Quaternion.Euler(localEulerAngles);

    base.Update();
  }

  protected virtual void deactivate() {
    var material = transform.GetChild(0).GetComponent<MeshRenderer>().material;
    var materialColor = material.color;
    materialColor.a = 0.25f;
    material.color = materialColor;
  }

  protected virtual float getRotationMultiplier() {
    return 1.0f;
  }
}
