/*
 * Base for billboards tied to one model. It destroys its own GameObject when that model's object
 * is destroyed or the room ends. On destroy it unsubscribes and drops the model. model must be set
 * before any OBJECT_DESTROY arrives.
 */
using UnityEngine;

public abstract class GenericBillboardHandler : AbstractBillboardHandler {
    public BaseModel model;

    protected override void Awake() {
	    base.Awake();

		ServerCommandDecodeHandler.onCommandReceived += handleServerCommand;
	}

	protected virtual void OnDestroy(){
        ServerCommandDecodeHandler.onCommandReceived -= handleServerCommand;
        model = null;
    }

    protected virtual void handleServerCommand(Constants.ServerCommandType type, object data){
        switch (type) {
			case Constants.ServerCommandType.OBJECT_DESTROY:
				var objectDestroyModel = (ObjectDestroyModel)data;

		        if (objectDestroyModel.objectId == model.id)
			        Destroy(gameObject);

                break;
			case Constants.ServerCommandType.ROOM_END:
				Destroy(gameObject);

                break;
        }
    }
}
