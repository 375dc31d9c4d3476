/*
 * The sidebar of the main screen: room 0 (everyone online) first, then the signed-in user's rooms
 * and friends, each an item made from the Message prefab, and the online count.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

/// <summary>
/// Start builds the sidebar items from the signed-in user's roomList and friList and keeps each
/// item in rooms or friends under its id. Adding an item also stores its name in Const's name
/// caches, which are shared by every user.
/// </summary>
public class Siderbar : MonoBehaviour
{
    public static Siderbar self;
    public GameObject message;
    public GameObject roomContent;
    public GameObject friendContent;
    public TextMeshProUGUI onlineCnt;
    public Dictionary<int, Message> friends = new Dictionary<int, Message>();
    public Dictionary<int, Message> rooms = new Dictionary<int, Message>();

    void Start()
    {
        // This must be set before any item is added, because AddRoomItem reaches
        // Const.SetRoomname, and that method reads Siderbar.self.rooms.
        self = this;
        AddRoomItem(0, "世界频道");
        foreach (string rid in Client.userData["roomList"].Keys)
            AddRoomItem(int.Parse(rid), Client.userData["roomList"][rid].ToString());
        foreach (string fid in Client.userData["friList"].Keys)
            AddFriendItem(int.Parse(fid), Client.userData["friList"][fid].ToString());
    }

    Message NewItem(int id, bool isRoom, GameObject content)
    {
        Message item = Instantiate(message, content.transform).GetComponent<Message>();
        item.id = id;
        item.isRoom = isRoom;
        return item;
    }

    public void AddFriendItem(int id, string name)
    {
        friends[id] = NewItem(id, false, friendContent);
        friends[id].uname.text = name;
        Const.Setname(id, name);
    }

    public void AddRoomItem(int id, string name)
    {
        rooms[id] = NewItem(id, true, roomContent);
        // The room item gets its label inside Const.SetRoomname, which looks the item up in rooms.
        // The item must therefore be stored first. Friend items have no such path, so their label
        // is set directly.
        Const.SetRoomname(id, name);
    }

    public void SetOnlineCnt(int cnt)
    {
        onlineCnt.text = cnt.ToString();
    }
}
