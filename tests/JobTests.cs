/*
 * End-to-end tests for the chat client. Each test creates fresh accounts, signs the player in
 * through App, drives the screens with text commands, and checks both the UI and what raw peers
 * receive. Answers that come from the server are awaited with Until, while purely local UI changes
 * are asserted right after Run. Bubbles reads the chat view's bubble texts in order, and Open
 * clicks a sidebar entry and waits until the chat view shows. All tests except the samples one
 * start by returning to the sign-in screen through SignIn or ToSignin.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static App;
using static Const.Act;

public class JobTests
{
    static string[] Bubbles() => Texts<OneChat>(ChatView.self.viewField, c => c.text);
    static void Open(Message item) { Click(item.gameObject); Until(() => ChatView.self.gameObject.activeSelf); }

    [Fact]
    public void LostConnectionOffersReconnect()
    {
        SignIn(NewUser());
        // With the server gone, the main screen must show its connection alert; dismissing it
        // opens the reconnect box, and the box blocks other buttons until it is confirmed.
        server.Stop();
        Until(() => Shown("Menu/conAlert"));
        Run("click conAlert/btn_ok");
        PlayerLoop.Frame();
        Assert.True(Shown("ConAlert/box"));
        Assert.Contains("can't be clicked", Run("click btn_register"));
        // The server listens again before the box is confirmed, so signing in a new user
        // afterwards proves the client reconnected.
        server.Listen(8011);
        Run("click ConAlert/box/btn_ok");
        Assert.False(Shown("ConAlert/box"));
        SignIn(NewUser());
    }

    [Fact]
    public void SignupFillsSigninFormOrAlerts()
    {
        // Appending x to a fresh account name gives one that is not registered yet, for example
        // user3x.
        string account = NewUser() + "x";
        ToSignin();
        Run("click btn_register");
        Run("type Signup/account " + account);
        Run("type nickname Nick");
        Run("type Signup/password password1");
        Run("click btn_signup");
        Until(() => Shown("Signin"));
        Assert.Equal(account, Player.Find("Signin/account").GetComponent<TMP_InputField>().text);
        Assert.Equal("password1", Player.Find("Signin/password").GetComponent<TMP_InputField>().text);
        // The account now exists, so signing it up a second time must raise the signup alert.
        Run("click btn_register");
        Until(() => Player.Find("btn_signup").GetComponent<Button>().interactable);
        Run("click btn_signup");
        Until(() => Shown("Alert_Signup"));
        Run("click Alert_Signup/btn_ok");
        Assert.False(Shown("Alert_Signup"));
    }

    [Fact]
    public void SigninRemembersPasswordAndOpensMainScreen()
    {
        string account = NewUser();
        // Starting from 0 makes the click on remember switch it to 1.
        PlayerPrefs.SetInt("save_remember", 0);
        ToSignin();
        Run("type Signin/account " + account);
        Run("type Signin/password wrongpass");
        Run("click btn_signin");
        Until(() => Shown("Alert_Singin"));
        Run("click Alert_Singin/btn_ok");
        Assert.False(Shown("Alert_Singin"));
        Run("click remember");
        Assert.Equal(1, PlayerPrefs.GetInt("save_remember", 0));
        Run("type Signin/password password1");
        Until(() => Player.Find("btn_signin").GetComponent<Button>().interactable);
        Run("click btn_signin");
        Until(() => Text("Menu/uname") == "Name" + account);
        // Because remember was on, a successful sign-in stores the password.
        Assert.Equal("password1", PlayerPrefs.GetString("save_password", ""));
    }

    [Fact]
    public void MainScreenSearchesAndSignsOut()
    {
        using var watcher = new Peer(NewUser());
        SignIn(NewUser());
        Run("click btn_search");
        Assert.True(Shown("Searchbar/input"));
        Run("click btn_exit");
        // Online-count messages are read until one reports 1, which leaves only the watcher once
        // the player has signed out.
        while ((int)watcher.Expect(ACT_ONLINECNT)["cnt"] != 1) { }
        PlayerLoop.Frame();
        Assert.True(Shown("Signin/account") && Client.isConnect);
    }

    [Fact]
    public void SidebarListsRoomsFriendsCountAndState()
    {
        string a = NewUser(), b = NewUser();
        Befriend(a, b);
        JoinRoom(a);
        var friend = new Peer(b);
        SignIn(a);
        // The expected count of 2 is the player plus the friend; after the friend disconnects, the
        // state text and the count must both fall back.
        Until(() => Siderbar.self.friends[friend.id].statetmp.text == "在线" && Text("onlineCnt") == "2");
        // The sidebar lists the world channel first and room 1 second.
        Assert.Equal(new[] { "世界频道", "Lobby" }, Texts<Message>(Siderbar.self.roomContent, m => m.uname));
        friend.Send(new { act = 2, id = MyId, text = "hi" });
        Until(() => Siderbar.self.friends[friend.id].hint.activeSelf);
        Assert.Equal("hi", Siderbar.self.friends[friend.id].text.text);
        friend.Dispose();
        Until(() => Siderbar.self.friends[friend.id].statetmp.text == "离线" && Text("onlineCnt") == "1");
    }

    [Fact]
    public void ChatOpensWithHistoryAndCloses()
    {
        string a = NewUser(), b = NewUser();
        Befriend(a, b);
        using var friend = new Peer(b);
        SignIn(a);
        friend.Send(new { act = 2, id = MyId, text = "first" });
        Message item = Siderbar.self.friends[friend.id];
        Until(() => item.hint.activeSelf);
        Open(item);
        Assert.Equal(new[] { "first" }, Bubbles());
        // Opening the chat clears the unread hint, and closing it restores the entry's background
        // to Const.messageColor.
        Assert.False(item.hint.activeSelf);
        Run("click ChatView/btn_close");
        Assert.False(ChatView.self.gameObject.activeSelf);
        Assert.Equal(Const.messageColor, item.background.color);
    }

    [Fact]
    public void PrivateChatSendsReceivesAndHoldsForOffline()
    {
        string a = NewUser(), b = NewUser();
        Befriend(a, b);
        SignIn(a);
        Open(Siderbar.self.friends.Values.Single());
        // The first send has empty input and the second has 4001 characters; the friend's first
        // chat message must be the third one, so neither of the first two may reach it.
        Run("click ChatView/btn_send");
        Run("type ChatView/input " + new string('x', 4001));
        Run("click ChatView/btn_send");
        Run("type ChatView/input while away");
        Run("click ChatView/btn_send");
        // The friend connects only after the send, so the message has to be held for the offline
        // friend and delivered on connect.
        using var friend = new Peer(b);
        Assert.Equal("while away", friend.Expect(ACT_CHATF)["text"].ToString());
        friend.Send(new { act = 2, id = MyId, text = "back" });
        Until(() => Bubbles().Length == 2);
        Assert.Equal(new[] { "while away", "back" }, Bubbles());
    }

    [Fact]
    public void RoomChatReachesEveryOnlineMember()
    {
        string a = NewUser(), b = NewUser();
        JoinRoom(a);
        JoinRoom(b);
        using var member = new Peer(b);
        SignIn(a);
        Open(Siderbar.self.rooms[1]);
        Run("type ChatView/input to room");
        Run("click ChatView/btn_send");
        Assert.Equal("to room", member.Expect(ACT_CHATR)["text"].ToString());
        Until(() => Bubbles().LastOrDefault() == "to room");
        // Own messages go at the end of the view as a ChatRight bubble.
        Assert.Equal("ChatRight", ChatView.self.viewField.transform.children.Last().gameObject.name);
        Open(Siderbar.self.rooms[0]);
        Run("type ChatView/input to all");
        Run("click ChatView/btn_send");
        // Room 0 reaches the member too, even though it only joined room 1.
        Assert.Equal(0, (int)member.Expect(ACT_CHATR)["id"]);
        Until(() => Bubbles().LastOrDefault() == "to all");
    }

    [Fact]
    public void RoomHistoryIsFetchedSinceLastTime()
    {
        string a = NewUser(), b = NewUser();
        JoinRoom(a);
        JoinRoom(b);
        using var member = new Peer(b);
        // The member posts to room 1 while the player is signed out.
        member.Send(new { act = 9, id = 1, text = "while you were out", name = "Name" + b });
        member.Expect(ACT_CHATR);
        SignIn(a);
        // Missed room messages arrive with the sender prefixed and set the unread hint; the live
        // message that follows shows its text alone.
        Until(() => Siderbar.self.rooms[1].text.text.EndsWith(" : while you were out"));
        Assert.True(Siderbar.self.rooms[1].hint.activeSelf);
        member.Send(new { act = 9, id = 1, text = "live", name = "Name" + b });
        Until(() => Siderbar.self.rooms[1].text.text == "live");
        int logged = Const.GetRoomChatLogByID(1).Count;
        SignIn(a);
        Open(Siderbar.self.rooms[1]);
        Until(() => ChatView.self.memberContent.transform.childCount > 0);
        // Signing in again and opening the room must not grow the local room log, so history is
        // only fetched for messages after the last one held.
        Assert.Equal(logged, Const.GetRoomChatLogByID(1).Count);
    }

    [Fact]
    public void FriendRequestByAccountIsAcceptedOnBothSides()
    {
        string a = NewUser(), b = NewUser(), c = NewUser();
        using Peer pb = new Peer(b), pc = new Peer(c);
        SignIn(a);
        Run("click btn_search");
        Run("type Searchbar/input " + b);
        Run("click btn_addfriend");
        // The result board must show its success text before the request is checked on the other
        // side.
        Until(() => Text("resboard/hint") == "发送成功");
        Assert.Equal("Name" + a, pb.Expect(ACT_ADDFA)["name"].ToString());
        pb.Send(new { act = 6, id = MyId });
        Until(() => Siderbar.self.friends.ContainsKey(pb.id));
        pc.Send(new { act = 5, account = a });
        Until(() => Shown("Request/btn_accept"));
        Assert.Equal("交个朋友吧！", Text("Request/text"));
        Run("click Request/btn_accept");
        Assert.Equal(MyId, (int)pc.Expect(ACT_ADDFB)["id"]);
        // Accepting by button adds the friend at once, without waiting for the server.
        Assert.True(Siderbar.self.friends.ContainsKey(pc.id));
        Assert.False(Shown("Request"));
    }

    [Fact]
    public void RoomJoinByNumberIsAcceptedByAdmin()
    {
        using var admin = new Peer("admin", "admin1234");
        SignIn(NewUser());
        Run("click btn_search");
        Run("type Searchbar/input 1");
        Run("click btn_addroom");
        Until(() => Text("resboard/hint") == "发送成功");
        var request = admin.Expect(ACT_ADDRA);
        Assert.Equal(MyId, (int)request["uid"]);
        admin.Send(new { act = 18, uid = MyId, rid = 1 });
        Until(() => Siderbar.self.rooms.ContainsKey(1) && Siderbar.self.rooms[1].uname.text == "Lobby");
    }

    [Fact]
    public void AdminAcceptsJoinOrRefusesAndMayRemoveOnlyInOwnRoom()
    {
        string b = NewUser(), c = NewUser();
        // The admin joins room 2, owned by owner, while it keeps ownership of room 1.
        JoinRoom("admin", "admin1234", 2, "owner", "password1");
        SignIn("admin", "admin1234");
        Open(Siderbar.self.rooms[1]);
        Until(() => ChatView.self.memberContent.transform.childCount > 0);
        using Peer joiner = new Peer(b), refused = new Peer(c);
        joiner.Send(new { act = 17, rid = 1 });
        Until(() => Shown("Request/btn_accept"));
        Assert.Equal("申请加入群  Lobby", Text("Request/text"));
        Run("click Request/btn_accept");
        joiner.Expect(ACT_ADDRB);
        Until(() => Texts<Member>(ChatView.self.memberContent, m => m.uname).Contains("Name" + b));
        Click(ChatView.self.memberContent.transform.children.Last().gameObject);
        Until(() => Text("InformationBox/account") == b);
        // The admin owns room 1, so a member's information box offers removal.
        Assert.True(Shown("btn_remove"));
        refused.Send(new { act = 17, rid = 1 });
        Until(() => Shown("Request/btn_refuse"));
        Run("click Request/btn_refuse");
        Assert.False(Shown("Request"));
        // Refusing also drops the stored room request.
        Assert.Equal(0, Const.GetRequest()["room"].Count);
        Open(Siderbar.self.rooms[2]);
        Until(() => Texts<Member>(ChatView.self.memberContent, m => m.uname).SequenceEqual(new[] { "Owner", "Admin" }));
        Click(ChatView.self.memberContent.transform.GetChild(0).gameObject);
        Until(() => Text("InformationBox/account") == "owner");
        // In room 2 the admin is not the owner, so no remove button appears.
        Assert.False(Shown("btn_remove"));
    }

    [Fact]
    public void PendingRequestsAreShownAgainAtNextSignin()
    {
        string a = NewUser();
        using (var requester = new Peer(NewUser()))
        {
            requester.Send(new { act = 5, account = a });
            // The request is made and acknowledged while the player is offline, and the requester
            // disconnects before the player signs in.
            requester.Expect(ACT_ACKADDFA);
        }
        SignIn(a);
        Until(() => Shown("Request/btn_accept"));
        SignIn(a);
        // No Until here: the pending request must be shown again straight from the next sign-in.
        Assert.True(Shown("Request/btn_accept"));
        Run("hover RequestArea");
        Assert.Contains("isMouseIn=True", Run("show"));
        Run("leave RequestArea");
        Run("click RequestArea");
        // Hovering and leaving toggle isMouseIn, and a click sets the animator's click parameter,
        // which the Animator stub stores as the string trigger.
        Assert.Contains("isMouseIn=False click=trigger", Run("show"));
        Run("click Request/btn_refuse");
        SignIn(a);
        Assert.False(Shown("Request"));
    }

    [Fact]
    public void MembersOpenInformationBoxAndAddFriendById()
    {
        string a = NewUser();
        JoinRoom(a);
        SignIn(a);
        Open(Siderbar.self.rooms[1]);
        Until(() => ChatView.self.memberContent.transform.childCount > 1);
        GameObject first = ChatView.self.memberContent.transform.GetChild(0).gameObject;
        Assert.Equal("Admin", first.GetComponent<Member>().uname.text);
        // The first member is Admin, and its background is the colour (250, 173, 8) in 0 to 255
        // terms.
        Assert.Equal(new Color(250f / 255f, 173f / 255f, 8f / 255f), first.GetComponent<Image>().color);
        Click(first);
        Until(() => Text("InformationBox/account") == "admin");
        // Admin is neither a friend nor in a room the player owns, so only btn_add is shown.
        Assert.True(Shown("btn_add") && !Shown("btn_del") && !Shown("btn_remove"));
        using var admin = new Peer("admin", "admin1234");
        Run("click InformationBox/btn_add");
        Assert.Equal(MyId, (int)admin.Expect(ACT_ADDFA)["id"]);
    }

    [Fact]
    public void BubbleFitsViewAndViewScrollsToBottom()
    {
        string a = NewUser(), b = NewUser();
        Befriend(a, b);
        SignIn(a);
        Open(Siderbar.self.friends.Values.Single());
        // set gives the chat view a size of 600 by 1000 before the message is sent.
        Run("set viewField 600 1000");
        Run("type ChatView/input a long line");
        Run("click ChatView/btn_send");
        Run("set bubble 580 40");
        PlayerLoop.Frame();
        var bubble = ChatView.self.viewField.transform.GetChild(0).GetComponent<OneChat>();
        // After a frame, a bubble set to 580 by 40 must report 500 by 40, with its own rect 80
        // high and horizontal fitting turned off.
        Assert.Contains("bubble size 500x40", Run("show"));
        Assert.Equal(80, bubble.selfRect.sizeDelta.y);
        Assert.Equal(ContentSizeFitter.FitMode.Unconstrained, bubble.contentSizeFitter.horizontalFit);
        // Scrolling may take several frames, so the view's expected y of 600 is polled.
        Until(() => Run("show").Contains("viewField size 600x1000 y 600"));
    }

    [Fact]
    public void SamplesShowDropdownValuesAndFill()
    {
        // Scene 2 holds the sample controls, loaded directly without signing in.
        SceneManager.LoadScene(2);
        PlayerLoop.Frame();
        Run("set dropdown 2");
        Run("set dropdownWithPlaceholder 1");
        Run("click btn_show");
        Assert.Equal("Selected values:\n2 - 1", Text("DropdownSample/text"));
        // A placeholder value of -1 means no selection and gives the error text.
        Run("set dropdownWithPlaceholder -1");
        Run("click btn_show");
        Assert.Equal("Error: Please make a selection", Text("DropdownSample/text"));
        Run("set fillImage 0.42");
        Assert.Equal("42", Text("FillValueNumber"));
        // Returns to the sign-in scene for the tests that follow.
        ToSignin();
    }
}
