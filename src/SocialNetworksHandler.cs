/*
 * Signs the local user in to the platform's social service at startup. On success it stores the
 * user's id under the platform's own key: the Google Play id on Android and the Game Center id on
 * iPhone.
 */
using GooglePlayGames;
using UnityEngine;
using UnityEngine.SocialPlatforms;

public class SocialNetworksHandler : MonoBehaviour {

    private void Awake()
    {
        PlayGamesPlatform.Activate();
        // Authentication completes asynchronously through the callback.
        Social.localUser.Authenticate(handleAuthentication);
    }

    private void handleAuthentication(bool success)
    {
        // A failed sign-in, or any other platform, stores nothing.
        if (success)
        {
            switch (Application.platform)
            {
                case RuntimePlatform.Android:
                {
                    PersistenceHandler.setStringProperty(PersistenceHandler.KEY_GOOGLE_PLAY_ID, Social.localUser.id);
                    break;
                }

                case RuntimePlatform.IPhonePlayer:
                {
                    PersistenceHandler.setStringProperty(PersistenceHandler.KEY_GAME_CENTER_ID, Social.localUser.id);
                    break;
                }
            }
        }
    }

}
