/*
 * Shows full-screen interstitial ads through the Google Mobile Ads plugin after the local player
 * dies or wins a non-tutorial round, unless an active remove-ads purchase is saved. Server
 * commands track the room, the player's spawn time and the play time gathered since the last ad. A
 * death or a win sets adTriggerTime, and Update shows the ad once the delay has passed, provided
 * enough play time has built up. Only one ad is held at a time, and it is reloaded after each
 * close or failed load. Sound is muted while the ad shows and restored from the saved setting on
 * the next frame after it closes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GoogleMobileAds.Api;

public class AdvertisementHandler : MonoBehaviour
{
    private RoomStateModel roomStateModel;
    private InterstitialAd ad;
    /// <summary>
    /// float.MaxValue means no ad is pending; Update resets it to that after each attempt, whether
    /// or not the ad was shown.
    /// </summary>
    private float adTriggerTime;
    private float playStartTime;
    /// <summary>
    /// Play time summed over rounds since the last shown ad; it is reset only when showAd calls
    /// Show.
    /// </summary>
    private float playTime;
    private bool shouldShowAds;
    /// <summary>
    /// Set by handleAdClosed and acted on in Update, so the volume is restored on a frame after the
    /// close callback.
    /// </summary>
    private bool shouldRestoreVolume;

    private AndroidActivityCallbackHandler androidActivityCallbackHandler;

    public delegate void adOpened();
    public static event adOpened onAdOpened;

    public delegate void adClosed();
    public static event adClosed onAdClosed;

    private void Awake()
    {
        ServerCommandDecodeHandler.onCommandReceived += handleServerCommand;
        PersistenceHandler.onPropertyChanged += handlePropertyChanged;
        AbstractCommunicationHandler.onConnectionDropped += handleConnectionDropped;
        androidActivityCallbackHandler = new AndroidActivityCallbackHandler();
        // The Android activity calls back into the proxy so it can ask whether to pause while an
        // ad is on screen; there is no Java class to call on other platforms.
        if (Application.platform == RuntimePlatform.Android)
        {
            AndroidJavaClass activityClass = new AndroidJavaClass("com.ralvenor.bomberz.CustomUnityPlayerActivity");
            activityClass.CallStatic("setCallback", androidActivityCallbackHandler);
        }
        // Sets shouldShowAds from the purchases already saved, before any change event arrives.
        handlePropertyChanged(PersistenceHandler.KEY_PURCHASES, PersistenceHandler.getPurchases());
        preloadAd();
        adTriggerTime = float.MaxValue;
    }

    private void Update()
    {
        // The ad waits one player-change delay past adTriggerTime: with a delay of d, a death at
        // time t shows the ad at t + d.
        if (Utils.getTimestamp() - Constants.ACTIVE_PLAYER_CHANGE_DELAY_SECONDS >= adTriggerTime)
        {
            showAd();
            adTriggerTime = float.MaxValue;
        }
        if (shouldRestoreVolume)
        {
            bool soundDisabled = PersistenceHandler.getBooleanProperty(PersistenceHandler.KEY_SOUND_DISABLED, false);
            AudioListener.volume = soundDisabled ? 0 : 1;
            shouldRestoreVolume = false;
        }
    }

    private void preloadAd()
    {
        string adId;
        switch(Application.platform)
        {
            case RuntimePlatform.Android:
                adId = "YOUR_ANDROID_INTERSTITIAL_AD_UNIT_ID";
                break;
            case RuntimePlatform.IPhonePlayer:
                adId = "YOUR_IOS_INTERSTITIAL_AD_UNIT_ID";
                break;
            default:
                return;
        }
        // The old ad's handlers are removed before Destroy so its events no longer reach this
        // handler.
        if (ad != null)
        {
            ad.OnAdOpening -= handleAdOpening;
            ad.OnAdFailedToLoad -= handleAdClosed;
            ad.OnAdClosed -= handleAdClosed;
            ad.Destroy();
        }
        ad = new InterstitialAd(adId);
        ad.OnAdOpening += handleAdOpening;
        // A failed load is handled like a close: it loads again, schedules the volume restore and
        // raises onAdClosed.
        ad.OnAdFailedToLoad += handleAdClosed;
        ad.OnAdClosed += handleAdClosed;
        AdRequest request = new AdRequest.Builder().Build();
        ad.LoadAd(request);
    }

    private void showAd()
    {
        // All four checks must pass; if any fails, Update still clears the trigger, so this chance
        // is lost until the next death or win.
        if (shouldShowAds && ad != null && ad.IsLoaded() && playTime >= Constants.AD_TRIGGER_PLAY_TIME_SECONDS)
        {
            // Cleared before Show so shouldPause reports false to the activity; onPauseFinished
            // sets it back to true.
            androidActivityCallbackHandler.pause = false;
            AudioListener.volume = 0;
            ad.Show();
            playTime = 0;
        }
    }

    private void handleAdOpening(object sender, EventArgs e)
    {
        onAdOpened();
    }

    private void handleAdClosed(object sender, EventArgs e)
    {
        preloadAd();
        shouldRestoreVolume = true;
        onAdClosed();
    }

    private void handleConnectionDropped(Constants.DisconnectReason reason)
    {
        // The room is forgotten on disconnect; the next ROOM_STATE replaces it.
        roomStateModel = null;
    }

    private void handlePropertyChanged(string name, object value)
    {
        if (name == PersistenceHandler.KEY_PURCHASES)
        {
            List<PurchaseModel> purchases = (List<PurchaseModel>) value;
            foreach (PurchaseModel purchase in purchases)
            {
                // One active remove-ads purchase is enough to turn ads off; an empty list, or one
                // with only inactive purchases, turns them on.
                if (purchase.productId == Constants.REMOVE_ADS_PRODUCT_NAME && purchase.active)
                {
                    shouldShowAds = false;
                    Debug.Log("SHOULD SHOW ADS=" + shouldShowAds);
                    return;
                }
            }
            shouldShowAds = true;
            Debug.Log("SHOULD SHOW ADS=" + shouldShowAds);
        }
    }

    private void handleServerCommand(Constants.ServerCommandType type, object data)
    {
        float timestamp = Utils.getTimestamp();
        switch (type)
        {
            case Constants.ServerCommandType.ROOM_STATE:
                roomStateModel = (RoomStateModel) data;
                break;
            case Constants.ServerCommandType.OBJECT_SPAWN:
                BaseModel baseModel = (BaseModel) data;
                // Play time is counted only for the local player in non-tutorial modes, starting
                // at its spawn.
                if (roomStateModel.gameMode != Constants.GameMode.TUTORIAL && roomStateModel.currentPlayerModel == baseModel)
                {
                    playStartTime = timestamp;
                }
                break;
            case Constants.ServerCommandType.OBJECT_DESTROY:
                ObjectDestroyModel objectDestroyModel = (ObjectDestroyModel) data;
                if (roomStateModel.gameMode != Constants.GameMode.TUTORIAL && roomStateModel.currentPlayerModel != null && roomStateModel.currentPlayerModel.id == objectDestroyModel.objectId)
                {
                    // A death triggers the ad at once, so Update shows it one delay later, and the
                    // time since spawn is added to playTime.
                    adTriggerTime = timestamp;
                    playTime += (timestamp - playStartTime);
                }
                break;
            case Constants.ServerCommandType.ROOM_END:
                RoomEndModel roomEndModel = (RoomEndModel) data;
                if (roomStateModel.gameMode != Constants.GameMode.TUTORIAL && roomStateModel.currentPlayerModel != null && roomStateModel.currentPlayerModel.id == roomEndModel.winnerPlayerId)
                {
                    // A win pushes the trigger two delays ahead: with delay d, a win at t shows
                    // the ad at t + 3d, since Update adds one more d.
                    adTriggerTime = timestamp + Constants.ACTIVE_PLAYER_CHANGE_DELAY_SECONDS * 2;
                    playTime += (timestamp - playStartTime);
                }
                break;
        }
    }

    /// <summary>
    /// Java proxy registered with the Android activity; the activity asks it shouldPause and calls
    /// onPauseFinished through the interface named in the base constructor.
    /// </summary>
    private class AndroidActivityCallbackHandler : AndroidJavaProxy
    {
        public bool pause;

        public AndroidActivityCallbackHandler() : base("com.ralvenor.bomberz.AndroidActivityCallback") {}

        public bool shouldPause()
        {
            return pause;
        }

        public void onPauseFinished()
        {
            pause = true;
        }
    }
}
