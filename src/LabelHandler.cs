using UnityEngine;

/// <summary>
/// Settings of one label prefab, read by LabelsContainerHandler: how long it shows, whether it
/// belongs to the tutorial, and whether newer labels may drop it.
/// </summary>
public class LabelHandler : MonoBehaviour
{
    public float duration;
    public bool tutorial;
    public bool unimportant;
}
