/// <summary>
/// Appends a whole-second countdown to the base label text each frame, counting down from time,
/// which is measured from Awake.
/// </summary>
public class LabelSpawningTextHandler : LabelLoadingTextHandler
{
    public float time;
    private float startTimestamp;
    protected override void Awake()
    {
        base.Awake();
        startTimestamp = Utils.getTimestamp();
    }

    protected override void Update()
    {
        base.Update();
        int timeLeft = (int)(time - (Utils.getTimestamp() - startTimestamp) + 1);
        text.text += $" {timeLeft}...";
    }
}
