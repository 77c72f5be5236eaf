/*
 * Users keyed by int id, plus the current user, whose id AbstractInputHandler compares on
 * USER_QUIT.
 */
using System.Collections.Generic;

public class RoomUsersModel {
    public Dictionary<int, UserModel> users;
    public UserModel currentUserModel;
    public RoomUsersModel(Dictionary<int, UserModel> users, UserModel currentUserModel) {
        this.users = users;
        this.currentUserModel = currentUserModel;
    }
}
