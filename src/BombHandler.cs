/*
 * Plays the bomb's plant sound and records the time at start. When it falls, destroyDuration is
 * whatever is left of the "bomb" animation clip. When destroyed, it hides its visible children and
 * uses the boom clip's length instead. release restores those children.
 */
using UnityEngine;

/// <summary>
/// Handles game bomb.
/// </summary>
public class BombHandler : GameObjectHandler {

  public AudioClip plantSoundOrigin;
  public AudioClip boomSoundOrigin;

  float startTimestamp;

  public override void release() {
    transform.GetChild(0).gameObject.SetActive(true);
    transform.GetChild(1).GetChild(0).GetChild(0).GetChild(0).gameObject.SetActive(true);

    // float.MaxValue marks that start has not yet recorded a time.
    startTimestamp = float.MaxValue;
    base.release();
  }

  protected override void start() {
    var source = GetComponent<AudioSource>();
    source.clip = plantSoundOrigin;
    source.Play();

    startTimestamp = Utils.getTimestamp();
  }

  protected override void fall() {
    float animationLength = 0.0f;

    var animator = transform.GetComponent<Animator>();
		var animatorController = animator.runtimeAnimatorController;
    for (int i = 0; i < animatorController.animationClips.Length; ++i) {
      if (animatorController.animationClips[i].name == "bomb") {
				animationLength = animatorController.animationClips[i].length;
        break;
      }
    }

    var timePassed = Utils.getTimestamp() - startTimestamp;
    // Remaining animation time: a clip length of 3.0 with 1.2 elapsed gives 1.8; with no clip
    // named bomb the length stays 0.
    destroyDuration = animationLength - timePassed;
  }

  protected override void destroy() {
    transform.GetChild(0).gameObject.SetActive(false);
    transform.GetChild(1).GetChild(0).GetChild(0).GetChild(0).gameObject.SetActive(false);

    var source = GetComponent<AudioSource>();
    source.clip = boomSoundOrigin;
    source.Play();

    destroyDuration = boomSoundOrigin.length;
  }

  protected override void pick() {
    throw new System.Exception("bomb cannot be picked");
  }
}
