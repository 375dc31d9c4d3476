/*
 * Sidebar entry for one friend or room, identified by id and isRoom. A click clears its hint,
 * restores the color of the entry whose chat is open, and grays this entry. It then points the
 * shared ChatView at this chat, rebuilding the view only when the target changes. MessageHint
 * moves the entry up and shows its hint, and SetFriState shows a friend's online state.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class Message : MonoBehaviour
{
    public GameObject hint;
    public TextMeshProUGUI uname;
    public TextMeshProUGUI text;
    public TextMeshProUGUI statetmp;
    public Image background;
    public Image icon;
    public int id;
    public bool isRoom;
    
    void Start()
    {
        // Rooms show no state text and use a white icon.
        if(isRoom){
            statetmp.text = "";
            icon.color = new Color(255f / 255f, 255f / 255f, 255f / 255f);
        }
    }
    void Update()
    {
        
    }
    public void OnClick(){
        hint.SetActive(false);
        // The open chat's entry gets its normal color back only while the chat panel is showing.
        if(ChatView.self.gameObject.activeSelf){
            if(!ChatView.self.isRoom){
                Siderbar.self.friends[ChatView.self.id].background.color = Const.messageColor;
            }else{
                Siderbar.self.rooms[ChatView.self.id].background.color = Const.messageColor;
            }
        }
        background.color = Color.gray;
        OpenChatView();
    }

    public void MessageHint(){
        if(isRoom && id > 0){
            // Rooms with id above 0 go to position 1, below whatever is first; friends and room 0
            // go to the very top.
            this.transform.SetSiblingIndex(1);
        }else{
            this.transform.SetAsFirstSibling();
        }
        hint.SetActive(true);
    }

    public void SetFriState(Const.UserState state){
        if(isRoom){
            return;
        }
        // States other than OFFLINE and ONLINE leave the display as it was.
        switch(state){
            case Const.UserState.OFFLINE:
                statetmp.text = "离线";
                statetmp.color = new Color(179f / 255f, 179f / 255f, 179f / 255f);
                icon.color = new Color(38f / 255f, 38f / 255f, 41f / 255f);
                break;
            case Const.UserState.ONLINE:
                statetmp.text = "在线";
                statetmp.color = new Color(161f / 255f, 1f, 0f);
                icon.color = new Color(1f, 1f, 1f);
                break;
        }
    }

    void OpenChatView(){
        // For the same chat, the panel is just shown again and keeps its contents; otherwise the
        // ids are switched and FlushAllView rebuilds the view before showing it.
        if(ChatView.self.isRoom == isRoom && ChatView.self.id == id){
            if(!ChatView.self.gameObject.activeSelf){
                ChatView.self.gameObject.SetActive(true);
            }
            return;
        }
        ChatView.self.isRoom = isRoom;
        ChatView.self.id = id;
        ChatView.self.FlushAllView();
        ChatView.self.gameObject.SetActive(true);
    }
}
