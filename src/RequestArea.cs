/*
 * Panel listing pending requests, rebuilt on Start from the JSON held by Const. Friend requests
 * are stored under fri as a map of user id to name, and room requests under room as [uid, rid]
 * pairs. ShowRequest only displays an item; AddRequest first skips duplicates, then displays the
 * item and records it in the stored JSON. New items go to the top and set the animator's isMouseIn
 * flag as if the panel were hovered.
 */
using UnityEngine;
using LitJson;
using TMPro;

public class RequestArea : MonoBehaviour
{
    public static RequestArea self;
    public GameObject request;
    public GameObject content;
    public Animator animator;
    void Start(){
        self = this;
        JsonData json = Const.GetRequest();
        foreach(string k in json["fri"].Keys){
            ShowRequest(int.Parse(k),json["fri"][k].ToString());
        }
        for(int i = 0;i < json["room"].Count;i++){
            // Room requests store no name, so the name comes from Const.Getname.
            ShowRequest((int)json["room"][i][0],Const.Getname((int)json["room"][i][0]),(int)json["room"][i][1],true);
        }
    }
    public void OnMouseEnter(){
        animator.SetBool("isMouseIn",true);
    }
    public void OnMouseExit(){
        animator.SetBool("isMouseIn",false);
    }
    public void OnClick(){
        animator.SetTrigger("click");
    }

    public void ShowRequest(int uid,string name,int rid = 0,bool isRoom = false){
        Request req = Instantiate(request,content.transform).GetComponent<Request>();
        req.uid = uid;
        req.rid = rid;
        req.uname.text = name;
        req.isRoom = isRoom;
        // Moving the item to first place puts the newest request at the top.
        req.gameObject.transform.SetAsFirstSibling();
        req.transform.SetAsFirstSibling();
        OnMouseEnter();
        if(!isRoom){
            req.text.text = "交个朋友吧！";
        }else{
            // The room name is read from the sidebar's entry for rid, so that entry must already
            // exist.
            req.text.text = "申请加入群  " + Siderbar.self.rooms[rid].uname.text;
        }
    }
    //添加申请
    public void AddRequest(int uid,string name,int rid = 0,bool isRoom = false){
        JsonData json = Const.GetRequest();
        // A duplicate is dropped without showing anything: for a friend, the same uid; for a room,
        // the same uid and rid pair.
        if(!isRoom && json["fri"].ContainsKey(uid.ToString())){
            return;
        }
        if(isRoom){
            for(int i = 0;i < json["room"].Count;i++){
                if((int)json["room"][i][0] == uid && (int)json["room"][i][1] == rid){
                    return;
                }
            }
        }
        Request req = Instantiate(request,content.transform).GetComponent<Request>();
        req.uid = uid;
        req.rid = rid;
        req.uname.text = name;
        req.isRoom = isRoom;
        req.gameObject.transform.SetAsFirstSibling();
        req.transform.SetAsFirstSibling();
        OnMouseEnter();
        if(!isRoom){
            req.text.text = "交个朋友吧！";
            json["fri"][uid.ToString()] = name;
        }else{
            req.text.text = "申请加入群  " + Siderbar.self.rooms[rid].uname.text;
            JsonData js = json["room"];
            JsonData js1 = new JsonData();
            js1.Add(uid);
            js1.Add(rid);
            // Appends the pair to the stored list; for example, user 7 asking to join room 3
            // stores [7, 3].
            js.Add(js1);
        }
        Const.SetRequest(json);
    }
}
