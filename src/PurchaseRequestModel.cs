/// <summary>
/// Store, transaction id and payload that are sent to the server for checking.
/// </summary>
public class PurchaseRequestModel {
    public Constants.Store store;
    public string transactionId;
    public string payload;
    
    public PurchaseRequestModel(Constants.Store store, string transactionId, string payload) {
        this.store = store;
        this.transactionId = transactionId;
        this.payload = payload;
    }
}
