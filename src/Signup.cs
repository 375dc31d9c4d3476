/*
 * Registration form that validates account, nickname and password every frame and sends them as
 * JSON. On success it copies the account and password into the sign-in form and switches back to
 * it. Update decides whether the input is legal, then UpdateUI shows at most one account alert,
 * one nickname alert and one password alert.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Text.RegularExpressions;
using UnityEngine.SceneManagement;
using LitJson;
public class Signup : MonoBehaviour
{
    public static Signup self;
    public TMP_InputField account, nickname, password;
    public TextMeshProUGUI alerta,alertb;
    public TextMeshProUGUI alertc;
    public Button btn_signup;
    public TextMeshProUGUI backSignin;
    public GameObject signinForm, alertform;

    private Regex regex;
    private bool isLegal;
    void Start()
    {
        self = this;
        btn_signup.interactable = false;
        alerta.gameObject.SetActive(false);
        alertb.gameObject.SetActive(false);
        alertc.gameObject.SetActive(false);
        regex = new Regex("^[`|~|!|@|#|$|%|^|&|*|(|)|_|\\-|=|+|\\||\\\\|/|,|.|?|'| \" |:|;|\\{|\\[|\\]|\\}|<|>|a-zA-Z0-9_]*$");
    }

    void Update()
    {
		isLegal = true;
        // Input is legal when all three fields are filled, the account is at most 20 characters,
        // the nickname at most 15, the password 8 to 20, and the account and password match the
        // pattern. Nickname characters are not checked against the pattern.
        if(account.text.Length * password.text.Length * nickname.text.Length == 0
        || account.text.Length > 20
        || password.text.Length < 8 || password.text.Length > 20 || nickname.text.Length > 15
        || !regex.IsMatch(password.text) || !regex.IsMatch(account.text) ){
            isLegal = false;
        }
        UpdateUI();
	}

	void UpdateUI(){
		alerta.gameObject.SetActive(false);
		alertb.gameObject.SetActive(false);
        alertc.gameObject.SetActive(false);
        if (!isLegal)
        {
            btn_signup.interactable = false;
            // An empty account or nickname makes the input illegal but shows no alert for that
            // field.
            if (account.text.Length > 20)
			{
				alerta.text = "账号不能超过20个字符";
				alerta.gameObject.SetActive(true);
			}
			else if (!regex.IsMatch(account.text))
			{
				alerta.text = "账号含有非法字符";
				alerta.gameObject.SetActive(true);
			}
			if (nickname.text.Length > 15)
			{
				alertb.text = "昵称过长！";
				alertb.gameObject.SetActive(true);
			}
			// Password checks stop at the first failure, in this order: too long, too short,
			// illegal characters. For example, a 5-character password with a bad symbol shows only
			// "too short".
			if(password.text.Length > 20)
			{
				alertc.text = "密码过长";
				alertc.gameObject.SetActive(true);
				return;
			}
			if(password.text.Length < 8)
			{
				alertc.text = "密码过短";
				alertc.gameObject.SetActive(true);
				return;
			}
			if(!regex.IsMatch(password.text))
			{
				alertc.text = "密码含有非法字符";
				alertc.gameObject.SetActive(true);
				return;
			}
		}
		else if(!IsInvoking("EnableBtn")){
			btn_signup.interactable = true;
		}
	}

	public void OnBackClick(){
		signinForm.SetActive(true);
		gameObject.SetActive(false);
	}

    public void OnSignupPress(){
        JsonData json = new JsonData();
        json["act"] = (int)Const.Act.ACT_SIGNUP;
        json["account"] = account.text;
        json["name"] = nickname.text;
        json["password"] = password.text;
        Client.WriteMessage(json.ToJson());
        btn_signup.interactable = false;
        // The button stays disabled for 3.5 seconds after sending until EnableBtn runs, and
        // UpdateUI does not re-enable it sooner.
        Invoke("EnableBtn", 3.5f);
    }
    void EnableBtn()
    {
        btn_signup.interactable = true;
    }
    public void SignupFailed(){
		alertform.SetActive(true);
	}

    /*When registration is successfully, some information will put to signin Form.
    * In this part, run back function to help client directly get the information.
    */
	public void SignupSuccess(){
		// Signin.self is set in Signin's Start, so the sign-in form must have started before this
		// runs.
		Signin.self.account.text = account.text;
		Signin.self.password.text = password.text;
		OnBackClick();
	}
}
