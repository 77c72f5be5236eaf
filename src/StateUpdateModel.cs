/*
 * Groups StateUpdatePlayerModel entries keyed by int with one timestamp. Both are stored as given,
 * and the dictionary is not copied.
 */
using System.Collections.Generic;

public class StateUpdateModel {
    public Dictionary<int, StateUpdatePlayerModel> stateUpdatePlayerModels;
    public float timestamp;
    
    public StateUpdateModel(Dictionary<int, StateUpdatePlayerModel> stateUpdatePlayerModels, float timestamp) {
        this.stateUpdatePlayerModels = stateUpdatePlayerModels;
        this.timestamp = timestamp;
    }
}
