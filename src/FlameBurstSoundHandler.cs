/*
 * Per-sound direction, refresh time and volume multiplier, updated by FlameSoundHandler.
 */
using UnityEngine;

public class FlameBurstSoundHandler : MonoBehaviour {
	public Vector2 direction;
	public float refreshTime;
	public float multiplier;
}
