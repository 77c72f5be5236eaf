/*
 * Drives in-app purchases through Unity IAP and a server round trip, showing a progress overlay
 * along the way. Awake registers one non-consumable product and starts store initialization.
 * ProcessPurchase queues each product the store reports and returns Pending, so a purchase stays
 * unconfirmed until the server answers. doProcessPurchase takes the oldest queued purchase, opens
 * the overlay and runs the onConnect coroutine. A USER_AUTHORIZE command turns the receipt into a
 * request for the server, and a PURCHASE_PROCESS result is checked, shown, confirmed on success
 * and then timestamped. Update waits 1.5 timestamp units after that before starting the next
 * queued purchase or closing the overlay. Connection events move or stop this cycle through
 * canProceed and the timestamp.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.Purchasing.Extension;

public class InAppPurchaseHandler : MonoBehaviour, IStoreListener {
    // references
    private static IStoreController storeController;
    /// <summary>
    /// The store controller and extension provider are static, so they are shared by every
    /// instance. They are set only in OnInitialized, and both purchase and restore return early
    /// until isInitialized is true.
    /// </summary>
    private static IExtensionProvider storeExtensionProvider;
    private Transform background;
    private Transform mainContainer;
    private Transform loading;
    private Transform success;
    private Transform failure;
    private Transform stateLabel;
    /* event handler declarations */
    // establishing a connection
    public delegate IEnumerator                 connect();
    // overrides
    public delegate void                        purchaseFailed(Product product, PurchaseFailureReason reason);
    public delegate void                        purchaseInitiated(Product product);
    public delegate void                        purchaseInitiationFailed(Product product);
    public delegate void                        purchaseRequest(PurchaseRequestModel purchaseRequestModel);
    public delegate void                        purchaseRestoreFailed();
    public delegate void                        storeInitializationFailed(InitializationFailureReason error);
    /* variables */
    private List<Product>           pendingPurchases;
    /// <summary>
    /// Holds the purchase being handled right now. Null means idle, and ProcessPurchase starts a
    /// new purchase only while it is null.
    /// </summary>
    private Product                 processedPurchase;
    /// <summary>
    /// float.MaxValue means no result is waiting. In that case now minus 1.5 can never exceed it,
    /// so Update does nothing.
    /// </summary>
    private float                   lastPurchaseProcessedTimestamp;
    private bool                    isInitialized;
    /// <summary>
    /// When false, Update returns at once and ProcessPurchase only queues purchases.
    /// handleConnectionInitiated and handleConnectionDropped are where it changes.
    /// </summary>
    private bool                    canProceed;
    /// <summary>
    /// Holds the overlay tween that is running. It is killed before a new one starts, so an older
    /// OnComplete cannot show or hide parts in the middle of a new transition.
    /// </summary>
    private Sequence                sequence;
    
    // events
    /* event handler registrations */
    // establishing a connection
    public static event connect     onConnect;
    // overrides
    public static event purchaseFailed              onPurchaseFailed;
    public static event purchaseInitiated           onPurchaseInitiated;
    public static event purchaseInitiationFailed    onPurchaseInitiationFailed;
    public static event purchaseRequest             onPurchaseRequest;
    public static event purchaseRestoreFailed       onPurchaseRestoreFailed;
    public static event storeInitializationFailed   onStoreInitializationFailed;
    
    /* instance methods */
    
    private void Awake() {
        /* event handler registrations */
        // overrides
        ServerCommandDecodeHandler.onCommandReceived += handleServerCommand;
        // service events
        AbstractCommunicationHandler.onConnectionInitiated += handleConnectionInitiated;
        AbstractCommunicationHandler.onConnectionDropped += handleConnectionDropped;
        
        // Registers the remove-ads product as non-consumable and starts initialization without
        // waiting for it. The store later calls OnInitialized or OnInitializeFailed on this
        // object.
        ConfigurationBuilder configurationBuilder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());
        configurationBuilder.AddProduct(Constants.REMOVE_ADS_PRODUCT_NAME, ProductType.NonConsumable);
        UnityPurchasing.Initialize(this, configurationBuilder);
        
        /* variables */
        background          = transform.Find("Background");
        mainContainer       = transform.Find("MainContainer");
        loading             = mainContainer.Find("Loading");
        success             = mainContainer.Find("Success");
        failure             = mainContainer.Find("Failure");
        stateLabel          = mainContainer.Find("StateLabel");
        pendingPurchases    = new List<Product>();
        canProceed          = true;
        lastPurchaseProcessedTimestamp = float.MaxValue;
    }
    
    /// <summary>
    /// Advances the purchase queue once a shown result has been visible long enough, or right away
    /// after a drop has pulled the timestamp back.
    /// </summary>
    private void Update() {
        if (!canProceed) {
            return;
        } if (Utils.getTimestamp() - 1.5f > lastPurchaseProcessedTimestamp) {
            // For example, with a result at 100.0, the check at 101.0 gives 99.5, which is not
            // greater, and the check at 101.6 gives 100.1, which is greater. The purchase is then
            // released and the sentinel restored.
            processedPurchase = null;
            lastPurchaseProcessedTimestamp = float.MaxValue;
            
            // Either the oldest queued purchase starts processing or, with the queue empty, the
            // overlay closes.
            if (pendingPurchases.Count > 0) {
                doProcessPurchase();
            } else {
                disposeOverlay();
            }
        }
    }
    
    public void purchaseRemoveAds() {
        purchaseProduct(Constants.REMOVE_ADS_PRODUCT_NAME);
    }
    
    /// <summary>
    /// Returns without any feedback while the store is not initialized. A product that is unknown
    /// or not available raises onPurchaseInitiationFailed, possibly with a null product.
    /// </summary>
    public void purchaseProduct(string productId) {
        // make sure the purchase system has been initialized successfully
        if (!isInitialized) {
            return;
        }
        
        Product product = storeController.products.WithID(productId);
        // ensure that the product exists on the current store, and that the user hasn't already bought/subscribed to this item
        if (product != null && product.availableToPurchase) {
            storeController.InitiatePurchase(product);
        } else {
            // report error to user
            onPurchaseInitiationFailed(product);
        }
    }
    
    // call to store Apple account's state
    public void restoreIOSPurchases() {
        // validate purchasing system is initialized
        if (!isInitialized) {
            return;
        }
        
        // returned object is actually IAppleExtensions
        // needed to restore purchases on iOS and never hurts to call elsewhere
        IAppleExtensions apple = storeExtensionProvider.GetExtension<IAppleExtensions>();
        // RestoreTransactions reports its outcome through this callback, and only a false result
        // is passed on, as onPurchaseRestoreFailed.
        apple.RestoreTransactions((result) => {
            if (!result) {
                // report this to the user
                onPurchaseRestoreFailed();
            }
        });
    }
    
    // interface method implementations
    public void OnInitialized(IStoreController controller, IExtensionProvider extensions) {
        storeController = controller;
        storeExtensionProvider = extensions;
        isInitialized = true;
    }
    
    public void OnInitializeFailed(InitializationFailureReason error) {
        onStoreInitializationFailed(error);
    }
    
    /// <summary>
    /// The purchased product is announced and queued first. Processing starts here only when
    /// nothing else is in progress and canProceed allows it; otherwise Update picks it up later.
    /// </summary>
    public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs args) {
        Debug.Log($"process purchase; {args.purchasedProduct.transactionID}; {args.purchasedProduct.receipt}");
        onPurchaseInitiated(args.purchasedProduct);
        pendingPurchases.Add(args.purchasedProduct);
        Debug.Log($"pendingPurchases={pendingPurchases.Count}");
        
        // canProceed is false upon reset (player left room or lost connection)
        // processedPurchase is set when we're already in the process of processing a purchase (handled by the Update handler method above)
        // => only proceed when these conditions are met
        if (canProceed && processedPurchase == null) {
            doProcessPurchase();
        }
        
        // Pending keeps the transaction unconfirmed with the store until handlePurchaseProcessed
        // calls ConfirmPendingPurchase on a successful server result.
        return PurchaseProcessingResult.Pending;
    }
    
    public void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason) {
        Debug.Log($"purchase failed; reason={failureReason.ToString()}");
        onPurchaseFailed(product, failureReason);
    }
    
    private void initializeOverlay() {
        Debug.Log("initialize overlay");
        // A closing overlay (its label already hidden) is opened again like a closed one.
        if (!background.gameObject.activeSelf || !stateLabel.gameObject.activeSelf) {
            // initialize the various overlay components to have their default state
            background.gameObject.SetActive(true);
            mainContainer.gameObject.SetActive(true);
            
            // The container's vertical offsets animate to -60 and 60 over 0.5 seconds, keeping the
            // horizontal offsets, so the bars open around the centre.
            RectTransform mainContainerTransform = mainContainer.GetComponent<RectTransform>();
            Vector2 targetOffsetMin = new Vector2(mainContainerTransform.offsetMin.x, -60);
            Vector2 targetOffsetMax = new Vector2(mainContainerTransform.offsetMax.x, 60);
            
            // move the bars on the vertical axis
            if (sequence != null) {
                sequence.Kill();
            }
            
            sequence = DOTween.Sequence();
            sequence.Insert(0, DOTween.To(() => mainContainerTransform.offsetMin, x => mainContainerTransform.offsetMin = x, targetOffsetMin, 0.5f).SetEase(Ease.InOutCirc));
            sequence.Insert(0, DOTween.To(() => mainContainerTransform.offsetMax, x => mainContainerTransform.offsetMax = x, targetOffsetMax, 0.5f).SetEase(Ease.InOutCirc));
            // The label and loading indicator appear only after the bars have finished opening.
            sequence.OnComplete(() => {
                stateLabel.gameObject.SetActive(true);
                loading.gameObject.SetActive(true);
            });
        } else {
            // When the overlay is already fully open, only its indicators are reset to the loading
            // state, with no new animation.
            loading.gameObject.SetActive(true);
            success.gameObject.SetActive(false);
            failure.gameObject.SetActive(false);
        }
    }
    
    private void disposeOverlay() {
        Debug.Log("dispose overlay");
        // Everything inside is hidden at once. Then the offsets animate back to 0, and the
        // background and container are deactivated only when that tween completes.
        loading.gameObject.SetActive(false);
        success.gameObject.SetActive(false);
        failure.gameObject.SetActive(false);
        stateLabel.gameObject.SetActive(false);
        
        RectTransform mainContainerTransform = mainContainer.GetComponent<RectTransform>();
        Vector2 targetOffsetMin = new Vector2(mainContainerTransform.offsetMin.x, 0);
        Vector2 targetOffsetMax = new Vector2(mainContainerTransform.offsetMax.x, 0);
        
        // move the bars on the vertical axis
        if (sequence != null) {
            sequence.Kill();
        }
        
        sequence = DOTween.Sequence();
        sequence.Insert(0, DOTween.To(() => mainContainerTransform.offsetMin, x => mainContainerTransform.offsetMin = x, targetOffsetMin, 0.5f).SetEase(Ease.InOutCirc));
        sequence.Insert(0, DOTween.To(() => mainContainerTransform.offsetMax, x => mainContainerTransform.offsetMax = x, targetOffsetMax, 0.5f).SetEase(Ease.InOutCirc));
        sequence.OnComplete(() => {
            // deactivate itself when the tween completes
            background.gameObject.SetActive(false);
            mainContainer.gameObject.SetActive(false);
        });
    }
    
    private void doProcessPurchase() {
        // The caller must make sure the queue is not empty, and both callers do: Update checks
        // Count, and ProcessPurchase has just added an item. The oldest purchase is taken first.
        processedPurchase = pendingPurchases[0];
        pendingPurchases.RemoveAt(0);
        Debug.Log($"pendingPurchases={pendingPurchases.Count}");
        
        initializeOverlay();
        
        // request user authorization, the logic from this point on is handled by event handlers
        stateLabel.GetComponent<TextMeshProUGUI>().text = "processing purchase...";
        // Only the IEnumerator returned by the last subscriber is run. The USER_AUTHORIZE command
        // that follows continues the flow in handleServerCommand.
        StartCoroutine(onConnect());
    }
    
    private void handlePurchaseProcessed(PurchaseProcessedModel purchaseProcessedModel) {
        // A result whose transaction id does not match the purchase in progress stops processing
        // with an exception.
        if (purchaseProcessedModel.transactionId != processedPurchase.transactionID) {
            throw new Exception($"processed unknown transaction; expected={processedPurchase.transactionID}; processed={purchaseProcessedModel.transactionId}");
        }
        
        loading.gameObject.SetActive(false);
        stateLabel.GetComponent<TextMeshProUGUI>().text = purchaseProcessedModel.success ? "purchase success!" : "purchase failure!";
        success.gameObject.SetActive(purchaseProcessedModel.success);
        failure.gameObject.SetActive(!purchaseProcessedModel.success);
        
        if (purchaseProcessedModel.success) {
            // Only a successful result confirms the purchase with the store and stores the
            // returned purchase list. A failed result leaves the store transaction pending.
            storeController.ConfirmPendingPurchase(processedPurchase);
            PersistenceHandler.setPurchases(purchaseProcessedModel.processedPurchases, true);
        }
        
        // dispose overlay on next update
        lastPurchaseProcessedTimestamp = Utils.getTimestamp();
        // Setting the timestamp lets Update keep the result on screen for 1.5 units before moving
        // on.
        Debug.Log("purchase processed");
    }
    
    /* service event handlers */
    private void handleConnectionInitiated() {
        // canProceed stays true only if a purchase is in progress when a connection starts. If the
        // connection starts while idle, later purchases are queued but wait until a drop sets
        // canProceed again.
        canProceed = processedPurchase != null;
        Debug.Log($"connection initiated; canProceed={canProceed}");
    }
    
    private void handleConnectionDropped(Constants.DisconnectReason reason) {
        switch (reason) {
            // OLDER_VERSION closes the overlay and stops all further processing, including queued
            // purchases.
            case Constants.DisconnectReason.OLDER_VERSION:
                disposeOverlay();
                canProceed = false;
                Debug.Log($"older version; canProceed={canProceed}");
            break;
            case Constants.DisconnectReason.SERVER_UNAVAILABLE:
            case Constants.DisconnectReason.DROPPED:
                // The timestamp is set 1.5 units in the past, so the next Update releases the
                // current purchase at once and starts the next queued one or closes the overlay.
                disposeOverlay();
                canProceed = true;
                lastPurchaseProcessedTimestamp = Utils.getTimestamp() - 1.5f;
                Debug.Log($"dropped; canProceed={canProceed}");
            break;
            case Constants.DisconnectReason.USER_QUIT:
                // The overlay is not closed here. Update handles that on the next frame through
                // the pulled-back timestamp, or starts the next queued purchase instead.
                canProceed = true;
                lastPurchaseProcessedTimestamp = Utils.getTimestamp() - 1.5f;
                Debug.Log($"user quit; canProceed={canProceed}");
            break;
        }
    }
    
    /* override handlers */
    private void handleServerCommand(Constants.ServerCommandType type, object data) {
        switch (type) {
            case Constants.ServerCommandType.USER_AUTHORIZE:
                // Authorization matters here only while a purchase is in progress. The receipt
                // JSON gives the store name, transaction id and payload for the server request.
                if (processedPurchase != null) {
                    ProcessPurchaseModel processPurchaseModel = JsonUtility.FromJson<ProcessPurchaseModel>(processedPurchase.receipt);
                    Debug.Log($"processPurchaseModel; {processPurchaseModel.Store}; {processPurchaseModel.TransactionID}; {processPurchaseModel.Payload}");
                    Constants.Store store;
                    // Only the AppleAppStore and GooglePlay names map to a store. Any other name
                    // throws, and no request is sent.
                    if (processPurchaseModel.Store.Equals("AppleAppStore")) {
                        store = Constants.Store.APP_STORE;
                    } else if (processPurchaseModel.Store.Equals("GooglePlay")) {
                        store = Constants.Store.GOOGLE_PLAY;
                    } else {
                        throw new Exception($"Unknown store={processPurchaseModel.Store}");
                    }
                    Debug.Log($"store={store}");
                    PurchaseRequestModel purchaseRequestModel = new PurchaseRequestModel(store, processPurchaseModel.TransactionID, processPurchaseModel.Payload);
                    onPurchaseRequest(purchaseRequestModel);
                }
            break;
            case Constants.ServerCommandType.PURCHASE_PROCESS:
                // For this command, data must be a PurchaseProcessedModel, or the cast throws.
                PurchaseProcessedModel purchaseProcessedModel = (PurchaseProcessedModel) data;
                handlePurchaseProcessed(purchaseProcessedModel);
            break;
        }
    }
}
