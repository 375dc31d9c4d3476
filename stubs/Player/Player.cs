/*
 * Stand-in for the host's part of Unity, the player and the scene files: builds the client's
 * scenes in code (0 sign-in, 1 main screen, 2 samples), sets the fields the scripts read and binds
 * every button and toggle to its handler, runs frames in real time and, between frames, takes
 * commands from standard input: show, type, click, hover, leave, set, wait, quit. Nothing is laid
 * out: sizes are the scene's, or what `set` gives.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Unlike the Unity player, frames advance only from this loop. One frame runs before each wait of
/// up to 16 ms for a command line, and frames run back to back inside wait. No frame runs while a
/// command is executing.
/// </summary>
public static class Player
{
    public static void Main(string[] args)
    {
        if (Environment.GetEnvironmentVariable("CHAT_SERVER") == null)
            Environment.SetEnvironmentVariable("CHAT_SERVER", "127.0.0.1");
        Load(args.Length > 0 && args[0] == "samples" ? 2 : 0);
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;)
                lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        while (!lines.IsCompleted)
        {
            PlayerLoop.Frame();
            if (lines.TryTake(out string line, 16))
            {
                if (line.Trim() == "quit")
                    break;
                try { Console.Write(Execute(line)); }
                catch (Exception e) { Console.WriteLine(e.Message); }
            }
        }
        Environment.Exit(0);
    }

    /// <summary>Registers the scenes and builds one of them.</summary>
    public static void Load(int scene)
    {
        PlayerLoop.scenes.Clear();
        PlayerLoop.scenes.AddRange(new Action[] { SigninScene, MainScene, SamplesScene });
        PlayerLoop.scenes[scene]();
    }

    /// <summary>Runs one command and returns what it prints.</summary>
    public static string Execute(string line)
    {
        string[] words = line.Trim().Split(' ', 3);
        GameObject go = words.Length > 1 ? Find(words[1]) : null;
        string rest = words.Length > 2 ? words[2] : "";
        switch (words[0])
        {
            case "show":
                var active = PlayerLoop.Active().ToList();
                return string.Concat(active.Select((g, i) => $"#{i} {new string(' ', 2 * Depth(g))}{g.name}{Describe(g)}\n"));
            case "wait":
                for (DateTime end = DateTime.Now.AddSeconds(double.Parse(words[1])); DateTime.Now < end; Thread.Sleep(16))
                    PlayerLoop.Frame();
                return "";
            case "" or null:
                return "";
        }
        if (go == null)
            return words.Length > 1 ? $"no such object on screen: {line}\n" : Help;
        switch (words[0])
        {
            case "click":
                // Unity sends a click to the topmost object under the pointer. Here click invokes
                // the named control directly, even when another object covers it.
                Selectable control = go.GetComponent<Selectable>();
                if (control == null || !Reachable(control))
                    return $"{go.name} can't be clicked now\n";
                if (control is Toggle toggle)
                    toggle.isOn = !toggle.isOn;
                try { (control is Toggle t ? t.onValueChanged : ((Button)control).onClick).Invoke(); }
                catch (Exception e) { Console.Error.WriteLine(e); }
                return "";
            case "type":
                TMP_InputField field = go.GetComponent<TMP_InputField>();
                if (field == null || !Reachable(field))
                    return $"{go.name} can't be typed in now\n";
                field.text = rest;
                return "";
            case "hover":
            case "leave":
                // Unity sends OnMouseEnter and OnMouseExit only to objects that have a collider
                // under the mouse. Here hover and leave call them on every MonoBehaviour of the
                // object, with or without a collider.
                foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>())
                    PlayerLoop.Call(b, words[0] == "hover" ? "OnMouseEnter" : "OnMouseExit");
                return "";
            case "set":
                string[] size = rest.Split(' ');
                if (size.Length == 2)
                    go.transform.sizeDelta = new Vector2(float.Parse(size[0]), float.Parse(size[1]));
                else if (go.GetComponent<TMP_Dropdown>() is TMP_Dropdown dropdown)
                    dropdown.value = int.Parse(rest);
                else
                    go.GetComponent<Image>().fillAmount = float.Parse(rest);
                return "";
        }
        return Help;
    }

    const string Help = "commands: show, type <object> <text>, click <object>, hover <object>, leave <object>, set <object> <value or width height>, wait <seconds>, quit\n";

    /// <summary>An object on screen by its number in show, or by its name or the end of its path.</summary>
    public static GameObject Find(string target)
    {
        var active = PlayerLoop.Active().ToList();
        if (target.StartsWith("#"))
            return int.TryParse(target.Substring(1), out int i) && i < active.Count ? active[i] : null;
        return active.FirstOrDefault(g => ("/" + Path(g)).EndsWith("/" + target));
    }

    static string Path(GameObject go) => go.transform.parent == null ? go.name : Path(go.transform.parent.gameObject) + "/" + go.name;
    static int Depth(GameObject go) => go.transform.parent == null ? 0 : 1 + Depth(go.transform.parent.gameObject);

    /// <summary>A control takes input only when it is active, interactable and no CanvasGroup on or
    /// above it has interactable off.</summary>
    static bool Reachable(Selectable control)
    {
        // Unity's Selectable stops this climb at a CanvasGroup that has ignoreParentGroups set.
        // This loop checks every CanvasGroup up to the root and does not look at
        // ignoreParentGroups.
        for (Transform t = control.transform; t != null; t = t.parent)
            if (t.GetComponent<CanvasGroup>() is CanvasGroup group && !group.interactable)
                return false;
        return control.interactable && control.gameObject.activeInHierarchy;
    }

    static string Describe(GameObject go) => string.Concat(go.components.Select(c => c switch
    {
        RectTransform r => (r.rect.width + r.rect.height > 0 ? $" size {r.rect.width}x{r.rect.height}" : "")
            + (r.localPosition.y != 0 ? $" y {r.localPosition.y}" : ""),
        Text t => $" \"{t.text}\"",
        Image i => $" image{i.color}" + (i.fillAmount < 1 ? $" fill {i.fillAmount}" : ""),
        TMP_InputField f => $" [input \"{f.text}\"]",
        Toggle t => $" [toggle {(t.isOn ? "on" : "off")}]",
        TMP_Dropdown d => $" [dropdown {d.value}]",
        Button b => Reachable(b) ? " [button]" : " [button disabled]",
        Animator a => " [animator" + string.Concat(a.parameters.Select(p => $" {p.Key}={p.Value}")) + "]",
        _ => ""
    }));

    static GameObject Go(string name, GameObject parent, bool active = true)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent?.transform);
        go.SetActive(active);
        return go;
    }

    static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        PlayerLoop.roots.Remove(go);
        return go;
    }

    static T Add<T>(string name, GameObject parent) where T : Component, new() => Go(name, parent).AddComponent<T>();

    static TextMeshProUGUI Label(string name, GameObject parent, string text = "")
    {
        var label = Add<TextMeshProUGUI>(name, parent);
        label.text = text;
        return label;
    }

    static Button Btn(string name, GameObject parent, Action onClick) => Bind(Go(name, parent), onClick);

    static Button Bind(GameObject go, Action onClick)
    {
        var button = go.AddComponent<Button>();
        button.onClick.AddListener(onClick);
        return button;
    }

    static GameObject Box(string name, GameObject parent, string text, Action onClick)
    {
        GameObject box = Go(name, parent);
        Label("text", box, text);
        Btn("btn_ok", box, onClick);
        return box;
    }

    static void SigninScene()
    {
        Go("Client", null).AddComponent<Client>();
        GameObject canvas = Go("Canvas", null);

        GameObject signinGo = Go("Signin", canvas);
        var signin = signinGo.AddComponent<Signin>();
        GameObject signupGo = Go("Signup", canvas, false);
        var signup = signupGo.AddComponent<Signup>();

        signin.account = Add<TMP_InputField>("account", signinGo);
        signin.password = Add<TMP_InputField>("password", signinGo);
        signin.alerta = Label("alerta", signinGo);
        signin.alertb = Label("alertb", signinGo);
        signin.remember = Add<Toggle>("remember", signinGo);
        signin.remember.onValueChanged.AddListener(signin.OnRememberChange);
        signin.btn_signin = Btn("btn_signin", signinGo, signin.OnSigninPress);
        Btn("btn_register", signinGo, signin.OnRegisterClick);
        signin.signupForm = signupGo;
        var alertSignin = Go("Alert_Singin", canvas).AddComponent<Alert_Singin>();
        signin.alertform = alertSignin.gameObject;
        Label("text", signin.alertform, "账号或密码错误");
        Btn("btn_ok", signin.alertform, alertSignin.OnbtnPress);

        signup.account = Add<TMP_InputField>("account", signupGo);
        signup.nickname = Add<TMP_InputField>("nickname", signupGo);
        signup.password = Add<TMP_InputField>("password", signupGo);
        signup.alerta = Label("alerta", signupGo);
        signup.alertb = Label("alertb", signupGo);
        signup.alertc = Label("alertc", signupGo);
        signup.btn_signup = Btn("btn_signup", signupGo, signup.OnSignupPress);
        signup.backSignin = Label("backSignin", signupGo, "返回登录");
        Bind(signup.backSignin.gameObject, signup.OnBackClick);
        signup.signinForm = signinGo;
        var alertSignup = Go("Alert_Signup", canvas).AddComponent<Alert_Signup>();
        signup.alertform = alertSignup.gameObject;
        Label("text", signup.alertform, "账号已存在");
        Btn("btn_ok", signup.alertform, alertSignup.OnbtnPress);

        var conAlert = Go("ConAlert", canvas).AddComponent<ConAlert>();
        conAlert.signin = signinGo.AddComponent<CanvasGroup>();
        conAlert.signup = signupGo.AddComponent<CanvasGroup>();
        conAlert.box = Box("box", conAlert.gameObject, "无法连接服务器", conAlert.Reconnect);
    }

    static void MainScene()
    {
        GameObject canvas = Go("Canvas", null);

        // The sidebar comes first: RequestArea.Start names rooms from its items.
        var siderbar = Go("Siderbar", canvas).AddComponent<Siderbar>();
        siderbar.onlineCnt = Label("onlineCnt", siderbar.gameObject);
        siderbar.roomContent = Go("rooms", siderbar.gameObject);
        siderbar.friendContent = Go("friends", siderbar.gameObject);
        GameObject item = Prefab("Message");
        var message = item.AddComponent<Message>();
        message.background = item.AddComponent<Image>();
        message.background.color = Const.messageColor;
        Bind(item, message.OnClick);
        message.uname = Label("uname", item);
        message.text = Label("text", item);
        message.statetmp = Label("state", item);
        message.icon = Add<Image>("icon", item);
        message.hint = Go("hint", item, false);
        siderbar.message = item;

        var menu = Go("Menu", canvas).AddComponent<Menu>();
        menu.uname = Label("uname", menu.gameObject);
        Btn("btn_search", menu.gameObject, menu.OnSearchClick);
        Btn("btn_exit", menu.gameObject, menu.OnExitPress);
        menu.conAlert = Box("conAlert", menu.gameObject, "与服务器断开连接", menu.OnExitPress);

        GameObject searchGo = Go("Searchbar", canvas, false);
        var searchbar = searchGo.AddComponent<Searchbar>();
        searchbar.inputField = Add<TMP_InputField>("input", searchGo);
        Btn("btn_addfriend", searchGo, searchbar.AddFriend);
        Btn("btn_addroom", searchGo, searchbar.AddRoom);
        Btn("btn_close", searchGo, searchbar.OnClosePress);
        searchbar.resboard = Go("resboard", searchGo, false);
        searchbar.hint = Label("hint", searchbar.resboard);
        Btn("btn_ok", searchbar.resboard, searchbar.ResBoardClose);
        menu.searchbar = searchGo;

        var chatView = Go("ChatView", canvas).AddComponent<ChatView>();
        GameObject chatGo = chatView.gameObject;
        chatView.viewPort = Go("viewPort", chatGo);
        chatView.viewPort.transform.sizeDelta = new Vector2(600, 400);
        chatView.viewField = Go("viewField", chatView.viewPort);
        chatView.viewField.transform.sizeDelta = new Vector2(600, 400);
        chatView.inputField = Add<TMP_InputField>("input", chatGo);
        Btn("btn_send", chatGo, chatView.OnSendPress);
        Btn("btn_close", chatGo, chatView.OnClosePress);
        chatView.memberContent = Go("members", chatGo);
        chatView.chatLeft = Bubble("ChatLeft");
        chatView.chatRight = Bubble("ChatRight");
        GameObject memberGo = Prefab("Member");
        var member = memberGo.AddComponent<Member>();
        memberGo.AddComponent<Image>();
        Bind(memberGo, member.OnClick);
        member.uname = Label("uname", memberGo);
        chatView.member = memberGo;

        var info = Go("InformationBox", chatGo).AddComponent<InformationBox>();
        GameObject infoGo = info.gameObject;
        info.uname = Label("uname", infoGo);
        info.account = Label("account", infoGo);
        info.uid = Label("uid", infoGo);
        info.email = Label("email", infoGo);
        info.createtime = Label("createtime", infoGo);
        info.lastsignin = Label("lastsignin", infoGo);
        info.btn_add = Btn("btn_add", infoGo, info.OnAddFriPress).gameObject;
        info.btn_del = Btn("btn_del", infoGo, info.OnDelFriPress).gameObject;
        info.btn_remove = Btn("btn_remove", infoGo, info.OnRemovePress).gameObject;
        Btn("btn_close", infoGo, info.OnClosePress);
        info.resboard = Box("resboard", infoGo, "好友申请已发送", info.OnResboardClose);
        chatView.information = infoGo;

        var requestArea = Go("RequestArea", canvas).AddComponent<RequestArea>();
        requestArea.animator = requestArea.gameObject.AddComponent<Animator>();
        Bind(requestArea.gameObject, requestArea.OnClick);
        requestArea.content = Go("content", requestArea.gameObject);
        GameObject requestGo = Prefab("Request");
        var request = requestGo.AddComponent<Request>();
        request.uname = Label("uname", requestGo);
        request.text = Label("text", requestGo);
        Btn("btn_accept", requestGo, request.OnAcceptPress);
        Btn("btn_refuse", requestGo, request.OnRefusePress);
        requestArea.request = requestGo;
    }

    static GameObject Bubble(string name)
    {
        GameObject go = Prefab(name);
        var oneChat = go.AddComponent<OneChat>();
        oneChat.selfRect = go.transform;
        go.transform.sizeDelta = new Vector2(600, 80);
        oneChat.icon = Add<Image>("icon", go);
        Bind(oneChat.icon.gameObject, oneChat.OnIconClick);
        oneChat.uname = Label("uname", go);
        GameObject bubble = Go("bubble", go);
        oneChat.bubbleRect = bubble.transform;
        oneChat.bubbleRect.sizeDelta = new Vector2(200, 40);
        oneChat.contentSizeFitter = bubble.AddComponent<ContentSizeFitter>();
        oneChat.text = Label("text", bubble);
        return go;
    }

    static void SamplesScene()
    {
        GameObject canvas = Go("Canvas", null);
        var sample = Go("DropdownSample", canvas).AddComponent<DropdownSample>();
        Set(sample, "text", Label("text", sample.gameObject));
        Set(sample, "dropdownWithoutPlaceholder", Add<TMP_Dropdown>("dropdown", sample.gameObject));
        var withPlaceholder = Add<TMP_Dropdown>("dropdownWithPlaceholder", sample.gameObject);
        withPlaceholder.value = -1;
        Set(sample, "dropdownWithPlaceholder", withPlaceholder);
        Btn("btn_show", sample.gameObject, sample.OnButtonClick);
        var fill = Add<Image>("fillImage", canvas);
        GameObject number = Go("FillValueNumber", canvas);
        number.AddComponent<Text>();
        number.AddComponent<FillValueNumber>().TargetImage = fill;
    }

    static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
}
