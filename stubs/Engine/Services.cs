// Stand-ins for the outside services the scripts call: the store (UnityEngine.Purchasing), the
// analytics service (UnityEngine.Analytics), the ads SDK (GoogleMobileAds.Api), the sign-in
// (GooglePlayGames, UnityEngine.SocialPlatforms, Social), the Android bridge (AndroidJavaClass,
// AndroidJavaObject, AndroidJavaProxy; a Java class can't be had off Android) and
// UnityEngine.Assertions. None of them is rebuilt: each answers plainly so the scripts run. The
// store answers unpaid unless a test's own call says paid.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public class AndroidJavaObject : IDisposable
    {
        public AndroidJavaObject(string className, params object[] args) { }

        public void Call(string methodName, params object[] args) { }
        /// <summary>
        /// Nothing reaches Java here: the calls and getters return default values, or an empty
        /// AndroidJavaObject when T is one, whereas Unity runs the Java method or reads the field
        /// through JNI.
        /// </summary>
        public T Call<T>(string methodName, params object[] args) { return defaultOf<T>(); }
        public T Get<T>(string fieldName) { return defaultOf<T>(); }
        public T GetStatic<T>(string fieldName) { return defaultOf<T>(); }
        public void CallStatic(string methodName, params object[] args) { }
        public T CallStatic<T>(string methodName, params object[] args) { return defaultOf<T>(); }
        public void Dispose() { }

        /// <summary>Java objects come back as empty stand-ins, so chained calls go on.</summary>
        private static T defaultOf<T>()
        {
            return typeof(AndroidJavaObject).IsAssignableFrom(typeof(T)) ? (T) (object) new AndroidJavaObject("java.lang.Object") : default(T);
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        /// <summary>Off Android there is no Java VM, so the engine fails to find the class.</summary>
        public AndroidJavaClass(string className) : base(className)
        {
            if (Application.platform != RuntimePlatform.Android) { throw new Exception("JNI: no Java VM to find " + className); }
        }
    }

    public class AndroidJavaProxy
    {
        public AndroidJavaProxy(string javaInterface) { }
    }

    public static class Social
    {
        public static SocialPlatforms.ILocalUser localUser = new SocialPlatforms.LocalUser();
    }
}

namespace UnityEngine.SocialPlatforms
{
    public interface ILocalUser
    {
        string id { get; }
        void Authenticate(Action<bool> callback);
    }

    /// <summary>Sign-in always succeeds, with the system user's name as id.</summary>
    public class LocalUser : ILocalUser
    {
        public string id { get; private set; }
        public void Authenticate(Action<bool> callback)
        {
            id = Environment.UserName;
            callback(true);
        }
    }
}

namespace GooglePlayGames
{
    public class PlayGamesPlatform
    {
        /// <summary>
        /// Does nothing here, whereas the Play Games plugin's Activate makes its platform the one
        /// behind Social, so in this stub Social.localUser stays this file's LocalUser.
        /// </summary>
        public static void Activate() { }
    }
}

namespace UnityEngine.Assertions
{
    public static class Assert { }
}

namespace UnityEngine.Analytics
{
    public enum AnalyticsResult { Ok }

    /// <summary>Prints each event's name and parameters.</summary>
    public static class Analytics
    {
        public static AnalyticsResult CustomEvent(string customEventName, IDictionary<string, object> eventData)
        {
            string message = "ANALYTICS: " + customEventName;
            if (eventData != null)
            {
                foreach (KeyValuePair<string, object> entry in eventData) { message += "; " + entry.Key + "=" + entry.Value; }
            }
            Debug.Log(message);
            // Always Ok, and nothing is sent; Unity's Analytics can also answer results such as
            // NotInitialized, AnalyticsDisabled or TooManyItems.
            return AnalyticsResult.Ok;
        }
    }
}

namespace GoogleMobileAds.Api
{
    public class AdRequest
    {
        public class Builder
        {
            public AdRequest Build() { return new AdRequest(); }
        }
    }

    /// <summary>Loads at once; Show opens it, and it closes about two seconds later on another thread.</summary>
    public class InterstitialAd
    {
        private bool loaded;
        public event EventHandler<EventArgs> OnAdOpening;
        public event EventHandler<EventArgs> OnAdFailedToLoad;
        public event EventHandler<EventArgs> OnAdClosed;

        public InterstitialAd(string adUnitId) { }

        public void LoadAd(AdRequest request) { loaded = true; UnityEngine.Debug.Log("ad loaded"); }
        public bool IsLoaded() { return loaded; }
        public void Destroy() { loaded = false; }

        public void Show()
        {
            UnityEngine.Debug.Log("ad shown");
            loaded = false;
            EventHandler<EventArgs> opening = OnAdOpening;
            if (opening != null) { opening(this, EventArgs.Empty); }
            new Thread(() =>
            {
                Thread.Sleep(2000);
                UnityEngine.Debug.Log("ad closed");
                EventHandler<EventArgs> closed = OnAdClosed;
                if (closed != null) { closed(this, EventArgs.Empty); }
            }) { IsBackground = true }.Start();
        }
    }
}

namespace UnityEngine.Purchasing
{
    public enum ProductType { Consumable, NonConsumable, Subscription }
    public enum PurchaseProcessingResult { Complete, Pending }
    public enum PurchaseFailureReason { PurchasingUnavailable, ExistingPurchasePending, ProductUnavailable, SignatureInvalid, UserCancelled, PaymentDeclined, DuplicateTransaction, Unknown }
    public enum InitializationFailureReason { PurchasingUnavailable, NoProductsAvailable, AppNotKnown }

    public class ProductDefinition
    {
        public string id;
        public ProductType type;
    }

    public class Product
    {
        public ProductDefinition definition;
        public bool availableToPurchase = true;
        public string transactionID;
        public string receipt;
    }

    public class ProductCollection
    {
        internal readonly List<Product> all = new List<Product>();
        public Product WithID(string id) { return all.Find(p => p.definition.id == id); }
    }

    public class PurchaseEventArgs
    {
        public Product purchasedProduct { get; private set; }
        public PurchaseEventArgs(Product purchasedProduct) { this.purchasedProduct = purchasedProduct; }
    }

    public interface IStoreController
    {
        ProductCollection products { get; }
        void InitiatePurchase(Product product);
        void ConfirmPendingPurchase(Product product);
    }

    public interface IExtensionProvider
    {
        T GetExtension<T>() where T : Extension.IStoreExtension;
    }

    public interface IAppleExtensions : Extension.IStoreExtension
    {
        void RestoreTransactions(Action<bool> callback);
    }

    public interface IStoreListener
    {
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
        void OnInitializeFailed(InitializationFailureReason error);
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs args);
        void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason);
    }

    public class StandardPurchasingModule
    {
        public static StandardPurchasingModule Instance() { return new StandardPurchasingModule(); }
    }

    public class ConfigurationBuilder
    {
        internal readonly List<ProductDefinition> definitions = new List<ProductDefinition>();
        public static ConfigurationBuilder Instance(StandardPurchasingModule module) { return new ConfigurationBuilder(); }
        public ConfigurationBuilder AddProduct(string id, ProductType type)
        {
            definitions.Add(new ProductDefinition { id = id, type = type });
            return this;
        }
    }

    /// <summary>
    /// The store stand-in. It answers unpaid; only a test's own call to answerPaid makes it
    /// complete purchases with a receipt.
    /// </summary>
    public class UnityPurchasing : IStoreController, IExtensionProvider, IAppleExtensions
    {
        private static bool paid;
        private static int transactionCount;
        private readonly IStoreListener listener;
        private readonly ProductCollection productCollection = new ProductCollection();
        public static readonly List<string> confirmedTransactions = new List<string>();

        private UnityPurchasing(IStoreListener listener) { this.listener = listener; }

        public static void answerPaid(bool value) { paid = value; }

        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            UnityPurchasing store = new UnityPurchasing(listener);
            foreach (ProductDefinition definition in builder.definitions) { store.productCollection.all.Add(new Product { definition = definition }); }
            // Called before Initialize returns, while Unity IAP reports initialization later, once
            // the store has answered.
            listener.OnInitialized(store, store);
        }

        public ProductCollection products { get { return productCollection; } }

        public void InitiatePurchase(Product product)
        {
            if (!paid)
            {
                listener.OnPurchaseFailed(product, PurchaseFailureReason.PaymentDeclined);
                return;
            }
            transactionCount++;
            product.transactionID = "transaction-" + transactionCount;
            string store = Application.platform == RuntimePlatform.IPhonePlayer ? "AppleAppStore" : "GooglePlay";
            product.receipt = JsonUtility.ToJson(new Receipt { Store = store, TransactionID = product.transactionID, Payload = "payload-" + product.definition.id });
            // The returned result is ignored, so Pending and Complete act alike here; Unity IAP
            // keeps a Pending purchase open until ConfirmPendingPurchase and offers it again on a
            // later start.
            listener.ProcessPurchase(new PurchaseEventArgs(product));
        }

        public void ConfirmPendingPurchase(Product product)
        {
            Debug.Log("store confirmed " + product.transactionID);
            confirmedTransactions.Add(product.transactionID);
        }

        /// <summary>
        /// Any requested extension type gets this store, so a type it does not implement throws
        /// InvalidCastException; Unity IAP hands out separate extension objects for each store.
        /// </summary>
        public T GetExtension<T>() where T : Extension.IStoreExtension { return (T) (object) this; }

        /// <summary>Reports success and restores nothing.</summary>
        public void RestoreTransactions(Action<bool> callback)
        {
            Debug.Log("store restore transactions");
            callback(true);
        }

        private class Receipt
        {
            public string Store;
            public string TransactionID;
            public string Payload;
        }
    }
}

namespace UnityEngine.Purchasing.Extension
{
    public interface IStoreExtension { }
}
