using System.Collections.Generic;

/// <summary>
/// Server-provided tuning values. Times are in seconds, and the hitpoint caps are keyed by model
/// type.
/// </summary>
public class MetadataModel {
    // speed boost
    public float speedPowerupBoost;
    // drops
    public float powerupDropDistanceToTimeRatio;
    // delays in seconds
    public float spawnDelaySeconds;
    public float flameDelaySeconds;
    // timestamp delays
    public float stateUpdateDelaySeconds;
    // hitpoint limits
    public Dictionary<Constants.ModelType, int> hitpointLimits;
    
    public MetadataModel() {
    }
}
