/*
 * One pending friend or room-join request in the request list. Both accept and refuse remove the
 * matching entry from the request JSON held by Const, save it back and destroy the item. Accept
 * also sends the approval to the server. For a friend, it also adds the sidebar entry and the
 * friend-list record.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using LitJson;

public class Request : MonoBehaviour
{
    public TextMeshProUGUI uname;
    public TextMeshProUGUI text;
    public int uid;
    public int rid;
    public bool isRoom;
    void Start()
    {
        // An item created without a name looks it up with Const.Getname half a second later.
        if(uname.text.Length == 0){
            Invoke("SetName",0.5f);
        }
    }
    void SetName(){
        uname.text = Const.Getname(uid);
    }

    public void OnAcceptPress(){
        JsonData json = Const.GetRequest();
        if(!isRoom){
            // Friend requests are keyed by the user id as a string.
            json["fri"].Remove(uid.ToString());
            JsonData json1 = new JsonData();
            json1["act"] = (int)Const.Act.ACT_ADDFB;
            json1["id"] = uid;
            Client.WriteMessage(json1.ToJson());
            //由于某种玄学原因，有时会导致不能看到添加的好友，所以进行两手检查
            if(!Siderbar.self.friends.ContainsKey(uid)){
                // Checking friends for uid first keeps the sidebar from getting a second entry for
                // the same friend.
                Siderbar.self.AddFriendItem(uid,uname.text);
            }
            Client.userData["friList"][uid.ToString()] = uname.text;
        }else{
            // Room requests are [uid, rid] pairs in a list; only the first match is removed.
            for(int i = 0;i < json["room"].Count;i++){
                if((int)json["room"][i][0] == uid && (int)json["room"][i][1] == rid){
                    ((IList)json["room"]).RemoveAt(i);
                    break;
                }
            }
            JsonData json1 = new JsonData();
            json1["act"] = (int)Const.Act.ACT_ADDRB;
            json1["uid"] = uid;
            json1["rid"] = rid;
            Client.WriteMessage(json1.ToJson());
        }
        // Saving happens in both branches, so the stored requests match the items still on screen.
        Const.SetRequest(json);
        Destroy(gameObject);
    }

    public void OnRefusePress(){
        JsonData json = Const.GetRequest();
        if(!isRoom){
            json["fri"].Remove(uid.ToString());
        }else{
            for(int i = 0;i < json["room"].Count;i++){
                if((int)json["room"][i][0] == uid && (int)json["room"][i][1] == rid){
                    ((IList)json["room"]).RemoveAt(i);
                    break;
                }
            }
        }
        Const.SetRequest(json);
        Destroy(gameObject);
    }
}
