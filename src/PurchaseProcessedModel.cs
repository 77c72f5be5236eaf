/*
 * Server answer for one store transaction. InAppPurchaseHandler checks transactionId against the
 * purchase in progress, and on success confirms that purchase and stores processedPurchases.
 */
using System.Collections.Generic;
using UnityEngine;

public class PurchaseProcessedModel {
    public string                   transactionId;
    public bool                     success;
    // this list is empty if success=false
    public List<PurchaseModel>      processedPurchases;
    
    public PurchaseProcessedModel(string transactionId, bool success, List<PurchaseModel> processedPurchases) {
        this.transactionId = transactionId;
        this.success = success;
        this.processedPurchases = processedPurchases;
    }
}
