/*
 * Drives the whole client through Harness on Android or iPhone, mostly against a
 * GameServer.Server, and checks the services around play: declined, refused and approved
 * purchases, restore on iPhone, interstitial ads that mute audio and hold the countdown, analytics
 * lines, the error report sent after an exception, sign-in ids sent with AUTHORIZE, and the
 * purchase list and queue. Most checks read the log through game.logged, the scene through dump,
 * and the traffic through server.Received and Printed. game.until polls until a condition holds,
 * so every step that depends on the server or a later frame waits there instead of asserting at
 * once.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.Purchasing;
using Xunit;

/// <summary>Issue 7: store, purchase verification, ads, analytics and error reports, sign-in.</summary>
public class ServicesTests
{
    /// <summary>
    /// Returns the dumped text of the purchase overlay, so tests can look for its StateLabel and
    /// MainContainer lines by substring.
    /// </summary>
    private static string overlay(Harness game) { return game.dump("Canvas/PurchaseOverlay"); }

    [Fact]
    public void RemoveAdsFailsUnpaidIsRefusedThenVerifiedAndIPhoneRestores()
    {
        using (Harness game = new Harness(RuntimePlatform.Android, server: new GameServer.Server()))
        {
            // Nothing has been set to pay yet, so the store declines this first click; only the
            // analytics failure line results, and the overlay never gets a state label.
            game.run("click RemoveAdsButton");
            Assert.True(game.logged("ANALYTICS: Android purchaseFailed com.ralvenor.bomberz.removeads; reason=PaymentDeclined"));
            Assert.DoesNotContain("StateLabel", overlay(game));

            // The count is taken before any paid purchase, and the last check expects exactly one
            // more, so the paid but refused purchase must not be confirmed.
            int confirmed = UnityPurchasing.confirmedTransactions.Count;
            UnityPurchasing.answerPaid(true);
            game.run("click RemoveAdsButton");
            // The label is read right after the click, before any server verdict, so it must still
            // show the processing text.
            Assert.Equal("processing purchase...", GameConsole.find("Canvas/PurchaseOverlay/MainContainer/StateLabel").GetComponent<TMPro.TextMeshProUGUI>().text);
            // Without approvePurchases the server refuses the purchase: the overlay shows failure,
            // then its MainContainer goes away so a later click can open it again.
            game.until(() => overlay(game).Contains("StateLabel: purchase failure!"));
            game.until(() => !overlay(game).Contains("MainContainer"));

            // From here the server approves, so the third click runs the full path: request,
            // success label, stored active product, ads turned off and button disabled.
            game.server.approvePurchases = true;
            game.run("click RemoveAdsButton");
            game.until(() => overlay(game).Contains("StateLabel: purchase success!"));
            GameServer.ReceivedCommand request = game.server.Received().Last(c => c.type == 7);
            Assert.Equal(1, request.body[1]); // GOOGLE_PLAY
            Assert.Equal(2, game.server.Received().Count(c => c.type == 1)); // a reconnect for each purchase
            Assert.Contains(PersistenceHandler.getPurchases(), p => p.productId == Constants.REMOVE_ADS_PRODUCT_NAME && p.active);
            Assert.Equal(confirmed + 1, UnityPurchasing.confirmedTransactions.Count); // only the approved one
            Assert.True(game.logged("SHOULD SHOW ADS=False"));
            game.until(() => !overlay(game).Contains("MainContainer"));
            Assert.False(GameConsole.find("RemoveAdsButton").GetComponent<UnityEngine.UI.Button>().enabled);
        }
        // A fresh iPhone Harness without a server: restore is reached through settings and must
        // call the store without logging a restore failure.
        using (Harness iphone = new Harness(RuntimePlatform.IPhonePlayer))
        {
            iphone.run("click SettingsButton");
            iphone.run("click RestorePurchasesButton");
            Assert.True(iphone.logged("store restore transactions"));
            Assert.False(iphone.logged("purchaseRestoreFailed"));
        }
    }

    [Fact]
    public void InterstitialAfterDeathMutesAndHoldsTheNextRoundCountdown()
    {
        using (Harness iphone = new Harness(RuntimePlatform.IPhonePlayer)) { Assert.True(iphone.logged("ad loaded")); } // no Android activity there
        using Harness game = new Harness(RuntimePlatform.Android, server: new GameServer.Server(overtimeSeconds: 1f));
        // Lowering the play time to 1 s and the server's overtime to 1 s makes the interstitial
        // come within the 20 s wait below.
        Constants.AD_TRIGGER_PLAY_TIME_SECONDS = 1f;
        game.login();
        game.until(() => game.logged("ad shown"), 20);
        // Timing starts when the ad is shown; the volume must already be 0 then and return to 1
        // only when the ad has closed.
        Stopwatch shown = Stopwatch.StartNew();
        Assert.Equal(0f, AudioListener.volume);
        game.until(() => game.logged("ad closed") && AudioListener.volume == 1f, 5);
        // The log list is locked while it is counted; exactly two ad loads must have been logged
        // by the time the ad closed.
        lock (game.lines) { Assert.Equal(2, game.lines.Count(l => l == "ad loaded")); }
        // Waits up to 10 s for the second type 2 command; the range check after it shows the
        // countdown did not run while the ad was open.
        game.until(() => game.server.Received().Count(c => c.type == 2) == 2, 10);
        Assert.InRange(shown.Elapsed.TotalSeconds, 4.5, 8); // 3 s countdown + the 2 s the ad was open
    }

    [Fact]
    public void AnalyticsEventsArePrintedAndAScriptExceptionIsReportedAndQuits()
    {
        using Harness game = new Harness(RuntimePlatform.Android, server: new GameServer.Server());
        // Analytics lines for launch, room join, room start and a sent emote come first; then the
        // purchase handler is made to throw.
        game.login();
        game.until(() => game.logged("ANALYTICS: Android roomStarted; count=1; usersCount=1"));
        game.run("click Canvas/Emotes/EmoteButton3");
        game.until(() => game.logged("ANALYTICS: Android emoteSent; id=3"));
        Assert.True(game.logged("ANALYTICS: Android launched"));
        Assert.True(game.logged("ANALYTICS: Android roomJoined"));

        // a verdict for a purchase the client never started: the purchase handler throws
        lock (game.server.sync) { game.server.ProcessPurchase(game.server.rooms[0].users[0], "unknown"); }
        // The quit request is awaited first, and the report is looked for afterwards among the
        // server's printed lines, so it may arrive later.
        game.until(() => PlayerLoop.quitRequested);
        game.until(() => game.server.Printed().Exists(l => l.Contains("ERROR_REPORT version=1.0 platform=Android device=") && l.Contains("title=NullReferenceException")
            && l.Contains("at InAppPurchaseHandler.handlePurchaseProcessed")));
    }

    [Fact]
    public void SignInIdIsStoredAndSentWithAuthorize()
    {
        // Runs once per platform: Android stores the sign-in id under googlePlayId and iPhone
        // under gameCenterId, and on both the id is the user name of the process running the
        // tests.
        foreach (KeyValuePair<RuntimePlatform, string> platform in new Dictionary<RuntimePlatform, string> { { RuntimePlatform.Android, "googlePlayId" }, { RuntimePlatform.IPhonePlayer, "gameCenterId" } })
        {
            using Harness game = new Harness(platform.Key, server: new GameServer.Server());
            string id = System.Environment.UserName;
            // The id must already be in PlayerPrefs once the Harness is built, before login.
            Assert.Equal(id, PlayerPrefs.GetString(platform.Value));
            game.login();
            // The AUTHORIZE line must carry the id as key=value preceded by a space.
            Assert.Contains(game.server.Printed(), l => l.Contains("AUTHORIZE") && l.Contains(" " + platform.Value + "=" + id));
        }
    }

    [Fact]
    public void SetPurchasesMergeKeepsStoredAndAddsNewWithoutMergeReplaces()
    {
        using Harness game = new Harness();
        // With merge false the stored list becomes just a, active.
        PersistenceHandler.setPurchases(new List<PurchaseModel> { new PurchaseModel("a", true) }, false);
        // With merge true a stored id keeps its stored flag, so a stays True though the new list
        // says False, and the new id b is appended after it.
        PersistenceHandler.setPurchases(new List<PurchaseModel> { new PurchaseModel("a", false), new PurchaseModel("b", true) }, true);
        Assert.Equal(new[] { "a True", "b True" }, PersistenceHandler.getPurchases().Select(p => p.productId + " " + p.active));
        // Merge false again replaces everything, so only c is left.
        PersistenceHandler.setPurchases(new List<PurchaseModel> { new PurchaseModel("c", false) }, false);
        Assert.Equal(new[] { "c False" }, PersistenceHandler.getPurchases().Select(p => p.productId + " " + p.active));
    }

    [Fact]
    public void PurchaseQueueProcessesOneAtATimeAndAnUnknownTransactionThrows()
    {
        using Harness game = new Harness(RuntimePlatform.Android, server: new GameServer.Server());
        // The handler is the component on the PurchaseOverlay object.
        InAppPurchaseHandler handler = GameConsole.find("PurchaseOverlay").GetComponent<InAppPurchaseHandler>();
        foreach (string id in new[] { "t1", "t2" })
        {
            Product product = new Product { definition = new ProductDefinition { id = id }, transactionID = id, receipt = "{\"Store\":\"GooglePlay\",\"TransactionID\":\"" + id + "\",\"Payload\":\"p\"}" };
            // Both calls return Pending rather than Complete, so neither transaction is finished
            // here.
            Assert.Equal(PurchaseProcessingResult.Pending, handler.ProcessPurchase(new PurchaseEventArgs(product)));
        }
        lock (game.lines) { Assert.Equal(1, game.lines.Count(l => l == "initialize overlay")); } // t2 waits in the queue
        // handlePurchaseProcessed is private and is called by reflection, which wraps its
        // exception in TargetInvocationException; a verdict for t2 while t1 heads the queue must
        // throw and name both ids.
        System.Reflection.TargetInvocationException unknown = Assert.Throws<System.Reflection.TargetInvocationException>(() => typeof(InAppPurchaseHandler)
            .GetMethod("handlePurchaseProcessed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Invoke(handler, new object[] { new PurchaseProcessedModel("t2", true, new List<PurchaseModel>()) }));
        Assert.Contains("expected=t1; processed=t2", unknown.InnerException.Message);

        // Waits until t2 reaches the server, then checks that t1's PURCHASE_PROCESS line came
        // first, so the queue sent them one at a time and in order.
        game.until(() => game.server.Printed().Exists(l => l.Contains("transactionId=t2")));
        List<string> printed = game.server.Printed();
        Assert.True(printed.FindIndex(l => l.Contains("PURCHASE_PROCESS \"t1\"")) < printed.FindIndex(l => l.Contains("transactionId=t2")));
    }
}
