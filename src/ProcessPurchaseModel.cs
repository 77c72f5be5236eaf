/*
 * Receipt fields filled by JsonUtility, whose public field names must match the receipt's JSON
 * keys exactly.
 */
using UnityEngine;

public class ProcessPurchaseModel {
    public string   Store;
    public string   TransactionID;
    public string   Payload;
    
    public ProcessPurchaseModel() {
    }
}
