/*
 * Shows one chat, either with a friend or in a room, in a single panel that other scripts reach
 * through the static self reference. FlushAllView clears the message and member lists and replays
 * the stored log for the current id. For a friend it shows that one friend as the member; for a
 * room it loads the members, asking Client for them first if they are not cached. Each message
 * passes through FlushOneMessage, which picks a left or right bubble, updates the sidebar preview
 * and raises a flag that Update turns into a delayed scroll to the bottom.
 */
using UnityEngine;
using TMPro;
using LitJson;
using UnityEngine.UI;
public class ChatView : MonoBehaviour
{
    /// <summary>
    /// Set in Start; Message, Member, OneChat and InformationBox all reach this panel through it.
    /// </summary>
    public static ChatView self;
    public GameObject chatLeft;
    public GameObject chatRight;
    public GameObject viewField;
    public GameObject viewPort;
    public GameObject information;
    public GameObject memberContent;
    public GameObject member;
    public TMP_InputField inputField;
    public bool isRoom;
    public int id;
    private RectTransform rectViewField;
    private RectTransform rectViewPort;
    /// <summary>
    /// Raised by FlushOneMessage and cleared in Update, so many messages added in one frame lead to
    /// a single scroll.
    /// </summary>
    private bool toBottomTrigger;
    
    void Start()
    {
        self = this;
        toBottomTrigger = false;
        rectViewField = viewField.GetComponent<RectTransform>();
        rectViewPort = viewPort.GetComponent<RectTransform>();
        information.SetActive(false);
        // The panel starts hidden, and self is already assigned so other scripts can open it
        // later.
        gameObject.SetActive(false);
    }
    void Update()
    {
        if(toBottomTrigger){
            toBottomTrigger = false;
            // ViewToBottom reads the layout heights, so it runs 0.3 seconds later rather than in
            // the frame the bubbles were created.
            Invoke("ViewToBottom",0.3f);
        }
    }

    public void OnSendPress(){
        // Empty text and text over 4000 characters are dropped silently, and the input is left as
        // it was.
        if(inputField.text == ""){
            return;
        }
        if(inputField.text.Length > 4000){
            return;
        }
        JsonData json = new JsonData();
        json["id"] = id;
        json["text"] = inputField.text;
        // Room messages are only sent, with the user's name attached; nothing is added to the view
        // here.
        if(isRoom){
            json["act"] = (int)Const.Act.ACT_CHATR;
            json["name"] = Client.userData["name"];
            Client.WriteMessage(json.ToJson());
        }else{
            json["act"] = (int)Const.Act.ACT_CHATF;
            Client.WriteMessage(json.ToJson());
            // Friend messages are logged and shown at once with sender 0, which FlushOneMessage
            // treats as the local user.
            Client.LogMessage(id,0,inputField.text);
            FlushOneMessage(inputField.text,0);
            Siderbar.self.friends[id].text.text = inputField.text;
        }
        inputField.text = "";
    }

    public void FlushAllView(){
        // Sets the content's y position to 0, which scrolls back to the top before the view is
        // rebuilt.
        viewField.GetComponent<RectTransform>().localPosition = new Vector3(viewField.GetComponent<RectTransform>().localPosition.x,0,viewField.GetComponent<RectTransform>().localPosition.z);
        // Destroy is deferred to the end of the frame, so childCount does not change during the
        // loop and every index stays valid.
        for(int i = 0;i < viewField.transform.childCount;i++){
            Destroy(viewField.transform.GetChild(i).gameObject);
        }
        for(int i = 0;i < memberContent.transform.childCount;i++){
            Destroy(memberContent.transform.GetChild(i).gameObject);
        }
        if(!isRoom){
            JsonData js = Const.GetFriendChatLogByID(id);
            Member mb = Instantiate(member,memberContent.transform).GetComponent<Member>();
            mb.id = id;
            mb.uname.text = Const.Getname(id);
            // Each log entry is a sender id, a dot, then the text. For example, "12.hi" gives
            // sender 12 and text "hi". Entries with no dot, or with the dot first, are skipped.
            for(int i = 0;i < js.Count;i++){
                string str = js[i].ToString();
                int p = str.IndexOf('.');
                if(p > 0){
                    int senderid = int.Parse(str.Substring(0,p));
                    FlushOneMessage(str.Substring(p+1),senderid);
                }
            }
            InformationBox.self.isAdmin = false;
        }else{
            JsonData js = Const.GetRoomChatLogByID(id);
            for(int i = 0;i < js.Count;i++){
                string str = js[i].ToString();
                int p = str.IndexOf('.');
                if(p > 0){
                    int senderid = int.Parse(str.Substring(0,p));
                    FlushOneMessage(str.Substring(p+1),senderid);
                }
            }
            // Room id 0 gets no member list.
            if(id == 0){
                InformationBox.self.isAdmin = false;
            }else{
                // If this room's members are not cached, Client.GetMember is asked for them;
                // otherwise LoadMembers builds the list now.
                if(!Client.userData["memberList"].ContainsKey(id.ToString())){
                    Client.GetMember(id);
                }else{
                    LoadMembers(id);
                }
            }
            
        }
    }
    public void LoadMembers(int rid){
        // Ignores a member list for a room other than the one on display, for example a list that
        // arrives after the user switched chats.
        if(rid != id){
            return;
        }
        InformationBox.self.isAdmin = false;
        // Each entry is a pair of user id and name, and each name is stored through Const.Setname.
        // The first entry is marked as admin, and if that is the current user, the information box
        // shows the remove button.
        for(int i = 0;i < Client.userData["memberList"][rid.ToString()].Count;i++){
            Member mb = Instantiate(member,memberContent.transform).GetComponent<Member>();
            mb.id = (int)Client.userData["memberList"][rid.ToString()][i][0];
            mb.uname.text = Client.userData["memberList"][rid.ToString()][i][1].ToString();
            Const.Setname(mb.id,mb.uname.text);
            if(i == 0){
                mb.SetAdmin();
                if(mb.id == (int)Client.userData["id"]){
                    InformationBox.self.isAdmin = true;
                }
            }
        }
    }
    /// <summary>
    /// Appends one member only when the room is the one on display; unlike LoadMembers, it does not
    /// store the name.
    /// </summary>
    public void AddMembers(int rid,int uid,string uname){
        if(rid != id){
            return;
        }
        Member mb = Instantiate(member,memberContent.transform).GetComponent<Member>();
        mb.id = uid;
        mb.uname.text = uname;
    }
    public void FlushOneMessage(string message,int sender){
        OneChat oneChat;
        // Sender 0 is the local user. In a friend chat, any other sender not in the friend list is
        // skipped entirely. In a room, the user's own id gets the right bubble and everyone else
        // the left.
        if(sender != 0){
            if(!isRoom && !Client.userData["friList"].ContainsKey(sender.ToString())){
                return;
            }
            if(isRoom && sender == (int)Client.userData["id"]){
                oneChat = Instantiate(chatRight,viewField.transform).GetComponent<OneChat>();
            }else{
                oneChat = Instantiate(chatLeft,viewField.transform).GetComponent<OneChat>();
            }
            oneChat.uname.text = Const.Getname(sender);
        }else{
            oneChat = Instantiate(chatRight,viewField.transform).GetComponent<OneChat>();
            oneChat.uname.text = Client.userData["name"].ToString();
        }
        oneChat.id = sender;
        toBottomTrigger = true;
        oneChat.text.text = message;
        // Also updates the sidebar preview; room previews are prefixed with the sender's name.
        if(!isRoom){
            Siderbar.self.friends[id].text.text = message;
        }else{
            Siderbar.self.rooms[id].text.text = Const.Getname(sender) + " : " + message;
        }
    }

    public void ViewToBottom(){
        // Content shorter than the viewport needs no scroll. Otherwise y is content height minus
        // viewport height, for example 900 - 600 = 300.
        if(rectViewField.rect.height < rectViewPort.rect.height){
            return;
        }
        Vector3 view = rectViewField.localPosition;
        view.y = rectViewField.rect.height - rectViewPort.rect.height;
        viewField.GetComponent<RectTransform>().localPosition = view;
    }

    public void OnClosePress(){
        // Restores the sidebar entry's normal color, which Message.OnClick sets to gray when it
        // opens the chat.
        if(!isRoom){
            Siderbar.self.friends[id].background.color = Const.messageColor;
        }else{
            Siderbar.self.rooms[id].background.color = Const.messageColor;
        }
        gameObject.SetActive(false);
    }
}
