/*
 * Wraps Unity PlayerPrefs as a static key-value store and raises onPropertyChanged after every
 * write, so components react to settings and stored data without polling. Booleans are stored as
 * ints 1 or 0, and purchases as a single JSON string under KEY_PURCHASES. Reads return stored
 * values or the given defaults and raise nothing.
 */
using System.Collections.Generic;
using UnityEngine;

public class PersistenceHandler
{
	public delegate void propertyChanged(string name, object value);
	/// <summary>
	/// Listeners receive the value with the type that was written, so they cast it back, for
	/// example (bool) for setBooleanProperty.
	/// </summary>
	public static event propertyChanged onPropertyChanged;

	/// <summary>
	/// These strings are both the PlayerPrefs keys and the names passed to onPropertyChanged.
	/// </summary>
	public static string KEY_TOKEN = "token";
	public static string KEY_GOOGLE_PLAY_ID = "googlePlayId";
	public static string KEY_GAME_CENTER_ID = "gameCenterId";
	public static string KEY_USERNAME = "username";
	public static string KEY_QUALITY_LEVEL_INDEX = "qualityLevelIndex";
	public static string KEY_ORIENTATION_REVERSED = "orientationReversed";
	public static string KEY_SOUND_DISABLED = "soundDisabled";
	public static string KEY_BATTERY_SAVING_ENABLED = "batterySavingEnabled";
	public static string KEY_PURCHASES = "purchases";
	public static string KEY_TUTORIAL_COMPLETED = "tutorialCompleted";
	public static string KEY_ROOMS_STARTED = "roomsStarted";
	
	public static void setStringProperty(string name, string value)
	{
		PlayerPrefs.SetString(name, value);
		onPropertyChanged(name, value);
	}

	public static void setIntProperty(string name, int value)
	{
		PlayerPrefs.SetInt(name, value);
		onPropertyChanged(name, value);
	}

	public static void setBooleanProperty(string name, bool value)
	{
		PlayerPrefs.SetInt(name, value ? 1 : 0);
		onPropertyChanged(name, value);
	}

	/// <summary>
	/// With merge true, an already stored purchase is kept for any product id it shares with the
	/// incoming list, and new ids are added. With merge false, the given list replaces the stored
	/// one. Example: stored {A}, incoming {A', B} gives {A, B}.
	/// </summary>
	public static void setPurchases(List<PurchaseModel> purchases, bool merge)
	{
		AllPurchasesModel purchasesToSet;
		
		if (merge)
		{
			if (!PlayerPrefs.HasKey(KEY_PURCHASES))
			{
				purchasesToSet = new AllPurchasesModel(purchases);
			}
			else
			{
				string purchasesString = PlayerPrefs.GetString(KEY_PURCHASES);
				AllPurchasesModel storedPurchases = JsonUtility.FromJson<AllPurchasesModel>(purchasesString);

				Dictionary<string, PurchaseModel> purchaseModelsByProductIdMap = new Dictionary<string, PurchaseModel>();
				foreach (PurchaseModel purchaseModel in storedPurchases.purchases)
				{
					// Add throws ArgumentException if the stored list repeats a productId.
					purchaseModelsByProductIdMap.Add(purchaseModel.productId, purchaseModel);
				}

				foreach (PurchaseModel purchaseModel in purchases)
				{
					if (!purchaseModelsByProductIdMap.ContainsKey(purchaseModel.productId))
					{
						purchaseModelsByProductIdMap.Add(purchaseModel.productId, purchaseModel);
					}
				}

				List<PurchaseModel> mergedPurchases = new List<PurchaseModel>();
				foreach (KeyValuePair<string, PurchaseModel> pair in purchaseModelsByProductIdMap)
				{
					mergedPurchases.Add(pair.Value);
				}

				purchasesToSet = new AllPurchasesModel(mergedPurchases);
			}
		}
		else
		{
			purchasesToSet = new AllPurchasesModel(purchases);
		}

		string purchasesToSetString = JsonUtility.ToJson(purchasesToSet);
		PlayerPrefs.SetString(KEY_PURCHASES, purchasesToSetString);

		// Listeners get the list that was actually saved, merged or not.
		onPropertyChanged(KEY_PURCHASES, purchasesToSet.purchases);
	}

	public static string getStringProperty(string name, string defaultValue = "")
	{
		return PlayerPrefs.GetString(name, defaultValue);
	}

	public static int getIntProperty(string name, int defaultValue = 0)
	{
		return PlayerPrefs.GetInt(name, defaultValue);
	}

	public static bool getBooleanProperty(string name, bool defaultValue = false)
	{
		// Only a stored 1 reads as true; any other int reads as false.
		return PlayerPrefs.GetInt(name, defaultValue ? 1 : 0) == 1;
	}

	public static List<PurchaseModel> getPurchases()
	{
		// A missing key yields an empty list rather than null.
		if (!PlayerPrefs.HasKey(KEY_PURCHASES))
		{
			return new List<PurchaseModel>();
		}

		string purchasesString = PlayerPrefs.GetString(KEY_PURCHASES);
		AllPurchasesModel storedPurchases = JsonUtility.FromJson<AllPurchasesModel>(purchasesString);
		return storedPurchases.purchases;
	}
}
