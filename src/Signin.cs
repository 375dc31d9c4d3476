/*
 * Sign-in form that checks its inputs every frame and sends the credentials as JSON. Results come
 * back through SigninSuccess and SigninFailed, which are reached via the static self. The account,
 * and the password when remember is on, are kept in PlayerPrefs. After a press the button stays
 * disabled for 3.5 seconds, because UpdateUI will not enable it while EnableBtn is pending.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Text.RegularExpressions;
using UnityEngine.SceneManagement;
using LitJson;
public class Signin : MonoBehaviour
{
    public static Signin self;
    public TMP_InputField account,password;
	public TextMeshProUGUI alerta,alertb;
	public Button btn_signin;
	public GameObject signupForm,alertform;
	public Toggle remember;

    private Regex regex;
    private bool isLegal;
    void Start()
    {
        self = this;
        btn_signin.interactable = false;
        alerta.gameObject.SetActive(false);
        alertb.gameObject.SetActive(false);
        // Matches only ASCII letters, digits and the listed punctuation; an empty string also
        // matches.
        regex = new Regex("^[`|~|!|@|#|$|%|^|&|*|(|)|_|\\-|=|+|\\||\\\\|/|,|.|?|'| \" |:|;|\\{|\\[|\\]|\\}|<|>|a-zA-Z0-9_]*$");
		remember.isOn = (PlayerPrefs.GetInt("save_remember",0)>0);
		account.text = PlayerPrefs.GetString("save_account","");
		if(remember.isOn){
			password.text = PlayerPrefs.GetString("save_password","");
		}
    }
    void Update()
    {
		UpdateUI();
    }

	void UpdateUI(){
		isLegal = true;
        // The length product is zero when either field is empty. An account over 20 characters, or
        // any character outside the pattern, also makes the input illegal.
        if (account.text.Length * password.text.Length == 0 || account.text.Length > 20 || !regex.IsMatch(password.text) || !regex.IsMatch(account.text))
		{
			isLegal = false;
		}
		alerta.gameObject.SetActive(false);
		alertb.gameObject.SetActive(false);
		// An empty field disables the button without showing an alert.
		if(!isLegal){
			btn_signin.interactable = false;
			if (account.text.Length > 20)
			{
				alerta.text = "账号过长！";
				alerta.gameObject.SetActive(true);
			}
			else if (!regex.IsMatch(account.text))
			{
				alerta.text = "账号含有非法字符";
				alerta.gameObject.SetActive(true);
			}
			if(!regex.IsMatch(password.text))
			{
				alertb.text = "密码含有非法字符";
				alertb.gameObject.SetActive(true);
				return;
			}
		}
		else if(!IsInvoking("EnableBtn")){
			btn_signin.interactable = true;
		}
	}

	public void OnRegisterClick(){
		signupForm.SetActive(true);
		gameObject.SetActive(false);
	}

	public void OnSigninPress(){
        JsonData json = new JsonData();
        json["act"] = (int)Const.Act.ACT_SIGNIN;
        json["account"] = account.text;
        json["password"] = password.text;
        Client.WriteMessage(json.ToJson());
        btn_signin.interactable = false;
        Invoke("EnableBtn", 3.5f);
    }
    void EnableBtn()
    {
        btn_signin.interactable = true;
    }

    public void SigninFailed(){
		alertform.SetActive(true);
	}

	public void SigninSuccess(){
		PlayerPrefs.SetString("save_account",account.text);
		// The account is always saved, and the password only when remember is on.
		if(remember.isOn){
			PlayerPrefs.SetString("save_password",password.text);
		}
        SceneManager.LoadScene(1);
	}

	public void OnRememberChange(){
		// Turning remember off also erases any saved password.
		if(!remember.isOn){
			PlayerPrefs.SetString("save_password","");
		}
		PlayerPrefs.SetInt("save_remember",remember.isOn?1:0);
	}
}
