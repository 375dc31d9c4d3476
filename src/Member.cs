/*
 * One entry in the chat member list; clicking it opens the profile box for its id and passes along
 * whether that id is a friend.
 */
using UnityEngine;
using LitJson;
using UnityEngine.UI;
using TMPro;
public class Member : MonoBehaviour
{
    public int id;
    public TextMeshProUGUI uname;
    
    public void OnClick(){
        ChatView.self.information.SetActive(true);
        InformationBox.self.isFri = Client.userData["friList"].ContainsKey(id.ToString());
        InformationBox.self.id = id;
        InformationBox.self.Init();
    }
    
    public void SetAdmin(){
        // Gives the entry a distinct color that ChatView uses to mark a room's first member as
        // admin.
        GetComponent<Image>().color = new Color(250f / 255f, 173f / 255f, 8f / 255f);
    }
}
