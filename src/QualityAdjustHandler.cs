/*
 * Lowers rendering quality when the measured frame rate stays low, and applies the battery-saving
 * preference as a minimum quality index and a frame-rate cap. Changes go through a pending slot:
 * applyQualityLevel records the level and the time, and Update applies it 1.5 s later, then
 * restarts sampling. While nothing is pending and battery saving is off, Update averages FPS over
 * about five seconds. Below 55 FPS it moves to the next higher index in QualitySettings.names and
 * persists it.
 */
using UnityEngine;

public class QualityAdjustHandler : MonoBehaviour
{
    /// <summary>
    /// sampleTime is the sampling window in seconds, and minSatisfactionaryFps is the rate below
    /// which the level index is raised.
    /// </summary>
    private static float sampleTime = 5,
        minSatisfactionaryFps = 55;

    private int framesCount;
    private float timePassed;
    private bool batterySavingEnabled;
    private float pendingQualityChangeTime;
    /// <summary>
    /// -1 means nothing is pending; Awake sets a real pending level straight away through
    /// handlePropertyChanged.
    /// </summary>
    private int pendingQualityLevel;
    private int qualityLevelsCount;

    private void Awake()
    {
        PersistenceHandler.onPropertyChanged += handlePropertyChanged;

        // The count caps how far the index can be raised.
        qualityLevelsCount = QualitySettings.names.Length;
        Debug.Log("resolved quality levels count=" + qualityLevelsCount);

        bool storedBatterySavingEnabled = PersistenceHandler.getBooleanProperty(PersistenceHandler.KEY_BATTERY_SAVING_ENABLED);
        // The stored battery setting is applied at startup, which sets both the pending quality
        // level and the target frame rate.
        handlePropertyChanged(PersistenceHandler.KEY_BATTERY_SAVING_ENABLED, storedBatterySavingEnabled);
    }

    /// <summary>
    /// Unsubscribing here keeps the static event from calling into a destroyed handler.
    /// </summary>
    private void OnDestroy()
    {
        PersistenceHandler.onPropertyChanged -= handlePropertyChanged;
    }

    private void Update()
    {
        if (pendingQualityLevel > -1)
        {
            // The level is applied only after 1.5 s have passed since the request.
            if (Utils.getTimestamp() - 1.5f >= pendingQualityChangeTime)
            {
                Debug.Log("applying pending quality level=" + pendingQualityLevel);
                QualitySettings.SetQualityLevel(pendingQualityLevel);
                pendingQualityLevel = -1;
                pendingQualityChangeTime = float.MaxValue;

                // Resetting the counters keeps frames from before the switch out of the next
                // sample.
                framesCount = 0;
                timePassed = 0;
            }
        }
        else if (!batterySavingEnabled)
        {
            // A sample closes on the first frame after timePassed reaches five seconds, so it runs
            // slightly longer.
            if (timePassed < sampleTime)
            {
                timePassed += Time.deltaTime;
                framesCount++;
            }
            else
            {
                // Example: 250 frames over 5.02 s is about 49.8 FPS. That is below 55, so a stored
                // index of 1 becomes 2, unless 1 is already the last index.
                float fps = framesCount / timePassed;
                framesCount = 0;
                timePassed = 0;

                // The persisted index is read, not the level currently active in QualitySettings.
                int currentQualityLevel = PersistenceHandler.getIntProperty(PersistenceHandler.KEY_QUALITY_LEVEL_INDEX, 0);

                if (fps < minSatisfactionaryFps && currentQualityLevel < qualityLevelsCount - 1)
                {
                    int nextQualityLevel = currentQualityLevel + 1;
                    Debug.Log("FPS unsatisfactionary=" + fps + "; going to worse quality level=" + nextQualityLevel);
                    applyQualityLevel(nextQualityLevel, true);
                }
            }
        }
    }

    private void handlePropertyChanged(string name, object value)
    {
        if (name == PersistenceHandler.KEY_BATTERY_SAVING_ENABLED)
        {
            batterySavingEnabled = (bool) value;
            int storedQualityLevel = PersistenceHandler.getIntProperty(PersistenceHandler.KEY_QUALITY_LEVEL_INDEX, 0);

            int qualityLevel;
            int targetFps;
            if (batterySavingEnabled)
            {
                int lightWeightQualityLevel = System.Array.IndexOf(QualitySettings.names, Constants.LIGHTWEIGHT_QUALITY_LEVEL_NAME);
                // Battery saving enforces at least the lightweight level's index. If that name is
                // absent, IndexOf returns -1 and the stored index is kept.
                qualityLevel = Mathf.Max(storedQualityLevel, lightWeightQualityLevel);
                targetFps = 30;
            }
            else
            {
                qualityLevel = storedQualityLevel;
                targetFps = 60;
            }

            // Not persisted, so switching battery saving off returns to the stored index.
            applyQualityLevel(qualityLevel, false);
            applyTargetFps(targetFps);
        }
    }

    /// <summary>
    /// Only schedules the change, which Update applies. With persist true the index is written,
    /// which raises onPropertyChanged for a key this class ignores.
    /// </summary>
    private void applyQualityLevel(int qualityLevel, bool persist)
    {
        Debug.Log("setting pending quality level=" + qualityLevel);
        pendingQualityLevel = qualityLevel;
        pendingQualityChangeTime = Utils.getTimestamp();

        if (persist)
        {
            PersistenceHandler.setIntProperty(PersistenceHandler.KEY_QUALITY_LEVEL_INDEX, qualityLevel);
        }
    }

    private void applyTargetFps(int targetFps)
    {
        Debug.Log("applying target fps=" + targetFps);
        Application.targetFrameRate = targetFps;
    }
}
