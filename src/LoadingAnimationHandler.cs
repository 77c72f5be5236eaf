/*
 * Plays an eight-frame sprite loop on the Image of the child named Screen, with Update choosing
 * the frame from elapsed game time and the frame order fixed when Awake copies the inspector
 * sprites into an array.
 */
using UnityEngine;
using UnityEngine.UI;

public class LoadingAnimationHandler : MonoBehaviour
{
    public Sprite sprite1;

    public Sprite sprite2;

    public Sprite sprite3;

    public Sprite sprite4;

    public Sprite sprite5;

    public Sprite sprite6;

    public Sprite sprite7;

    public Sprite sprite8;

    private Sprite[] sprites;

    private Image screen;

    private void Awake()
    {
        screen = transform.Find("Screen").GetComponent<Image>();

        sprites = new Sprite[8];
        sprites[0] = sprite1;
        sprites[1] = sprite2;
        sprites[2] = sprite3;
        sprites[3] = sprite4;
        sprites[4] = sprite5;
        sprites[5] = sprite6;
        sprites[6] = sprite7;
        sprites[7] = sprite8;
    }

    private void Update()
    {
        // Twelve frames per second, wrapped to 0..7 by modulo 8: at 1.5 s, 18 % 8 = 2, so sprite3
        // shows.
        int index = (int)(Time.time * 12f % 8);
        screen.sprite = sprites[index];
    }
}
