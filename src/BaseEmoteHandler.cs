/*
 * Carries an emote's numeric id and an associated audio clip as public component fields.
 */
using UnityEngine;

public class BaseEmoteHandler : MonoBehaviour
{
	public int id;

	public AudioClip emoteSound;
}
