/*
 * Floor tile that shows its blocked-tile child only when the model is not accessible. It plays its
 * sound when a shake starts, stops it on release, and on destroy it releases itself straight away.
 */
using UnityEngine;

public class TileHandler : GameObjectHandler
{
    public override void release()
    {
        GetComponent<AudioSource>().Stop();

        base.release();
    }


    protected override void start()
    {
        // Child 0 is shown only for tiles whose model is not accessible.
        transform.GetChild(0).gameObject.SetActive(!((TileModel)model).accessible);
    }


    protected override void destroy()
    {
        // Destroying a tile goes straight to release with no effect, which also stops its sound.
        release();
    }


    protected override void pick()
    {
        throw new System.Exception("tile cannot be picked");
    }


    protected override void startShake()
    {
        GetComponent<AudioSource>().Play();
    }
}
