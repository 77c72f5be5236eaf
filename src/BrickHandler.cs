/*
 * Destroys a brick by hiding its own mesh and showing its first child at identity rotation, for
 * the main duration of that child's particle system; release reverses both, and picking throws.
 */
using UnityEngine;

/// <summary>
/// Handles game brick.
/// </summary>
public class BrickHandler : GameObjectHandler {

  public override void release() {
    transform.GetComponent<MeshRenderer>().enabled = true;
    transform.GetChild(0).gameObject.SetActive(false);
    base.release();
  }

  protected override void start() {}

  protected override void destroy() {
    transform.GetComponent<MeshRenderer>().enabled = false;
    transform.GetChild(0).rotation = Quaternion.identity;
    transform.GetChild(0).gameObject.SetActive(true);
    destroyDuration = transform.GetChild(0).GetChild(0).GetComponent<ParticleSystem>().main.duration;
  }

  protected override void pick() {
    throw new System.Exception("brick cannot be picked");
  }
}
