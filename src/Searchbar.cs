/*
 * Search dialog that sends add-friend requests by account and join-room requests by room number,
 * showing a result board with a status line.
 */
using UnityEngine;
using TMPro;
using LitJson;
using System.Text.RegularExpressions;

public class Searchbar : MonoBehaviour
{
    public static Searchbar self;
    public GameObject resboard;
    public TMP_InputField inputField;
    public TextMeshProUGUI hint;
    
    void Start()
    {
        self = this;
    }
    void Update()
    {
        
    }
    public void OnClosePress(){
        gameObject.SetActive(false);
    }

    public void ResBoardClose(){
        resboard.SetActive(false);
    }

    public void AddFriend(){
        if(inputField.text == ""){
            return;
        }
        JsonData json = new JsonData();
        json["act"] = (int)Const.Act.ACT_ADDFA;
        json["account"] = inputField.text;
        Client.WriteMessage(json.ToJson());
        // The board and its status text appear right after sending, without waiting for a reply.
        resboard.SetActive(true);
        hint.text = "请求发送中 ..";
    }

    public void AddRoom(){
        if(inputField.text == ""){
            return;
        }
        //检查只能为数字
        Regex regex = new Regex(@"^[0-9]*$");
        int rid;
        if(!regex.IsMatch(inputField.text) || !int.TryParse(inputField.text, out rid)){
            resboard.SetActive(true);
            hint.text = "群号只能为数字";
            return;
        }
        JsonData json = new JsonData();
        json["act"] = (int)Const.Act.ACT_ADDRA;
        json["rid"] = rid;
        Client.WriteMessage(json.ToJson());
        resboard.SetActive(true);
        hint.text = "请求发送中 ..";
    }
}
