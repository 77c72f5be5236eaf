/*
 * A product id with an active flag. Serializable lets Unity serialization include it in lists.
 */
using System;

[Serializable]
public class PurchaseModel {
    public string           productId;
    public bool             active;
    
    public PurchaseModel(string productId, bool active) {
        this.productId = productId;
        this.active = active;
    }
}
