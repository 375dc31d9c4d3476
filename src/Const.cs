/*
 * Protocol numbers and the client's caches. Names and room names are shared by every user;
 * chat logs ("sender.text" strings), each room's last message time and pending requests are kept
 * in PlayerPrefs under the signed-in user's id. A name or time nobody has set is "".
 */
using UnityEngine;
using LitJson;

public class Const
{
    public enum Act
    {
        ACT_SIGNUP, ACT_SIGNIN, ACT_CHATF, ACT_ACKSIGNUP, ACT_ACKSIGNIN, ACT_ADDFA, ACT_ADDFB,
        ACT_ACKADDFA, ACT_ONLINECNT, ACT_CHATR, ACT_FRISTATE, ACT_GETLOG, ACT_GETNAME, ACT_GETRNAME,
        ACT_GETMEMBER, ACT_GETSTATUS, ACT_REMOVEF, ACT_ADDRA, ACT_ADDRB, ACT_ACKADDRA, ACT_ADDFAID
    }

    public enum UserState { OFFLINE, ONLINE }

    public static Color messageColor = new Color(1f, 1f, 1f);

    static string UserKey(string key)
    {
        return Client.userData["id"] + "_" + key;
    }

    public static string Getname(int id)
    {
        return PlayerPrefs.GetString("name_" + id, "");
    }

    public static void Setname(int id, string name)
    {
        PlayerPrefs.SetString("name_" + id, name);
    }

    public static string GetRoomname(int id)
    {
        return PlayerPrefs.GetString("roomname_" + id, "");
    }

    // A room joined while signed in reaches the sidebar before its name, so the item is named here.
    public static void SetRoomname(int id, string name)
    {
        PlayerPrefs.SetString("roomname_" + id, name);
        if (Siderbar.self.rooms.ContainsKey(id))
            Siderbar.self.rooms[id].uname.text = name;
    }

    public static JsonData GetFriendChatLogByID(int id)
    {
        return JsonMapper.ToObject(PlayerPrefs.GetString(UserKey("friendlog_" + id), "[]"));
    }

    public static void SetFriendChatLogByID(int id, JsonData chatlog)
    {
        PlayerPrefs.SetString(UserKey("friendlog_" + id), chatlog.ToJson());
    }

    public static JsonData GetRoomChatLogByID(int id)
    {
        return JsonMapper.ToObject(PlayerPrefs.GetString(UserKey("roomlog_" + id), "[]"));
    }

    public static void SetRoomChatLogByID(int id, JsonData chatlog)
    {
        PlayerPrefs.SetString(UserKey("roomlog_" + id), chatlog.ToJson());
    }

    public static string GetRoomLastTime(int id)
    {
        return PlayerPrefs.GetString(UserKey("lasttime_" + id), "");
    }

    public static void SetRoomLastTime(int id, string time)
    {
        PlayerPrefs.SetString(UserKey("lasttime_" + id), time);
    }

    // {"fri": {uid: name}, "room": [[uid, rid], ...]}
    public static JsonData GetRequest()
    {
        return JsonMapper.ToObject(PlayerPrefs.GetString(UserKey("request"), "{\"fri\":{},\"room\":[]}"));
    }

    public static void SetRequest(JsonData json)
    {
        PlayerPrefs.SetString(UserKey("request"), json.ToJson());
    }
}
