using UnityEngine;
using UnityEngine.UI;

public class ImageEmoteHandler : BaseEmoteHandler {
    public void setRoomUserId(int userInternalId){
		var background = transform.Find("Background").GetComponent<Image>();
		// userInternalId indexes Constants.playerColors and must be within its range.
		background.color = (Color)Constants.playerColors[userInternalId];
    }
}
