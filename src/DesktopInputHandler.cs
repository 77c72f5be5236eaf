/*
 * Reads the keyboard each frame for the base input handler. While observing, a Space press asks to
 * become the active player. Otherwise held arrow or WASD keys choose a direction and a Space press
 * asks for a bomb.
 */
using UnityEngine;

public class DesktopInputHandler : AbstractInputHandler {
    protected override void evaluateInput() {
        if (isObserving) {
            if (placedBomb()) {
                // observing this room
                fireActivePlayerChanged();
            }
        } else {
            // evaluate direction / movement
            Constants.Direction movementDirection = Constants.Direction.NONE;
            
            // evaluate direction / movement
            if (pressedUp()) {
                // The checks run in a fixed order of up, down, left, right, so holding Up and Left
                // together yields UP.
                movementDirection = Constants.Direction.UP;
            } else if (pressedDown()) {
                movementDirection = Constants.Direction.DOWN;
            } else if (pressedLeft()) {
                movementDirection = Constants.Direction.LEFT;
            } else if (pressedRight()) {
                movementDirection = Constants.Direction.RIGHT;
            }
            // NONE is passed when no direction key is held, and the base class sends it only if a
            // direction was pending.
            fireNextDirectionChanged(movementDirection);
            
            // evaluate bomb planting
            if (placedBomb()) {
                fireBombPlaced();
            }
        }
    }
    
    private bool pressedUp() {
        return Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.W);
    }
    
    private bool pressedDown() {
        return Input.GetKey(KeyCode.DownArrow) || Input.GetKey(KeyCode.S);
    }
    
    private bool pressedLeft() {
        return Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A);
    }
    
    private bool pressedRight() {
        return Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D);
    }
    
    private bool placedBomb() {
        // GetKeyDown is true only on the frame the key goes down, so holding Space makes one
        // request.
        return Input.GetKeyDown(KeyCode.Space);
    }
}
