/*
 * Main menu header that shows the user's name, opens the search bar, and signs out on exit.
 */
using UnityEngine;
using TMPro;
using LitJson;
using UnityEngine.SceneManagement;

public class Menu : MonoBehaviour
{
    public static Menu self;
    public GameObject searchbar;
    public GameObject conAlert;
    public TextMeshProUGUI uname;
    void Start()
    {
        self = this;
        conAlert.SetActive(false);
        uname.text = Client.userData["name"].ToString();
    }

    void Update()
    {
        // Shows the connection alert whenever the client reports no connection; nothing here hides
        // it again.
        if(!Client.isConnect){
            conAlert.SetActive(true);
        }
    }

    public void OnSearchClick(){
        searchbar.SetActive(true);
    }

    public void OnExitPress(){
        //退出后会重连服务器
        Client.userData.Clear();
        Client.client.socket.Close();
        Client.client.Connect();
        SceneManager.LoadScene(0);
    }
}
