using UnityEngine;
using UnityEngine.UI;

public class ImageEmoteHandler : BaseEmoteHandler {
    public void setRoomUserId(int roomUserId){
		var background = transform.Find("Background").GetComponent<Image>();
		// roomUserId indexes Constants.playerColors and must be within its range.
		background.color = Constants.playerColors[roomUserId];
    }
}
