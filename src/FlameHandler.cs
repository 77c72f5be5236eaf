/*
 * Records the spawn time of a flame object. On destroy, it stays for whatever remains of its
 * particle system's start lifetime; picking it throws.
 */
using UnityEngine;

public class FlameHandler : GameObjectHandler {
	private float startTimestamp;

	protected override void start() {
		startTimestamp = Utils.getTimestamp();
	}

	protected override void destroy() {
		destroyDuration = transform.GetChild(0).GetComponent<ParticleSystem>().main.startLifetime.constant - (Utils.getTimestamp() - startTimestamp);
	}

	protected override void pick() {
		throw new System.Exception("flame cannot be picked");
	}
}
