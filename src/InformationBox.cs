/*
 * Profile panel for one user. Member or OneChat set id, isFri and isAdmin and then call Init. Init
 * asks Client for the user's status and chooses the buttons; the reply lands in SetStatus.
 */
using UnityEngine;
using TMPro;
using LitJson;

public class InformationBox : MonoBehaviour
{
    public static InformationBox self;
    public TextMeshProUGUI uname;
    public TextMeshProUGUI account;
    public TextMeshProUGUI uid;
    public TextMeshProUGUI email;
    public TextMeshProUGUI createtime;
    public TextMeshProUGUI lastsignin;
    public GameObject btn_add;
    public GameObject btn_del;
    public GameObject btn_remove;
    public GameObject resboard;
    public bool isFri;
    public bool isAdmin;
    public int id;
    void Awake()
    {
        self = this;
    }
    public void Init(){
        resboard.SetActive(false);
        Client.GetStatus(id);
        // The user's own profile shows no buttons. Others see add or delete according to
        // friendship, and remove only when isAdmin is set.
        if(id == (int)Client.userData["id"]){
            btn_add.SetActive(false);
            btn_del.SetActive(false);
            btn_remove.SetActive(false);
        }else{
            btn_add.SetActive(!isFri);
            btn_del.SetActive(isFri);
            btn_remove.SetActive(isAdmin);
        }
    }
    public void SetStatus(ref JsonData json){
        // Drops a status reply for any id other than the one now shown.
        if((int)json["id"] != id){
            return;
        }
        uname.text = json["name"].ToString();
        account.text = json["account"].ToString();
        email.text = json["email"].ToString();
        uid.text = json["id"].ToString();
        createtime.text = json["createtime"].ToString();
        lastsignin.text = json["lastsignin"].ToString();
    }

    public void OnAddFriPress(){
        print("addfri");
        // The result board opens before the add request is sent; OnResboardClose or OnClosePress
        // hides it.
        resboard.SetActive(true);
        Client.AddFriAID(id);
    }

    public void OnDelFriPress(){
        print("delfri");
    }

    public void OnRemovePress(){
        print("remove");
    }

    public void OnClosePress(){
        OnResboardClose();
        ChatView.self.information.SetActive(false);
    }

    public void OnResboardClose(){
        resboard.SetActive(false);
    }
}
