/*
 * Serializable wrapper around a list of purchases. The parameterless constructor starts it with an
 * empty list, and the other constructor stores the list it is given.
 */
using System.Collections.Generic;

[System.Serializable]
public class AllPurchasesModel {
    public List<PurchaseModel> purchases;
    
    public AllPurchasesModel() {
        purchases = new List<PurchaseModel>();
    }
    
    public AllPurchasesModel(List<PurchaseModel> purchases) {
        this.purchases = purchases;
    }
}
