/*
 * Exercises client-side form validation, search-bar hints, socket frame handling and per-user
 * caches by driving the UI with text commands through Run and polling with Until. Each form theory
 * types one bad value into sign-up or sign-in, then expects the named alert text and a disabled
 * submit button. The receive test stops the shared server, listens on port 8011 with a bare
 * TcpListener to send hand-built frames, and then restarts the server on that port so the client
 * can reconnect.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;
using static App;

public class RuleTests
{
    /// <summary>
    /// Each row names the alert element expected to show for the bad field: alerta for account,
    /// alertb for nickname, alertc for password.
    /// </summary>
    [Theory]
    [InlineData("abcdefghijklmnopqrstu", "Nick", "password1", "alerta", "账号不能超过20个字符")]
    [InlineData("中文", "Nick", "password1", "alerta", "账号含有非法字符")]
    [InlineData("account", "a nickname too long", "password1", "alertb", "昵称过长！")]
    [InlineData("account", "Nick", "password1password1abc", "alertc", "密码过长")]
    [InlineData("account", "Nick", "pass", "alertc", "密码过短")]
    [InlineData("account", "Nick", "password中", "alertc", "密码含有非法字符")]
    public void SignupFormRules(string account, string nickname, string password, string alert, string text)
    {
        ToSignin();
        Run("click btn_register");
        Run("type Signup/account " + account);
        Run("type nickname " + nickname);
        Run("type Signup/password " + password);
        Assert.Equal(text, Text("Signup/" + alert));
        // Run("show") returns a text dump of the screen, so the disabled state is matched as a
        // substring.
        Assert.Contains("btn_signup [button disabled]", Run("show"));
    }

    [Theory]
    [InlineData("abcdefghijklmnopqrstu", "password1", "alerta", "账号过长！")]
    [InlineData("中文", "password1", "alerta", "账号含有非法字符")]
    [InlineData("account", "密码", "alertb", "密码含有非法字符")]
    public void SigninFormRules(string account, string password, string alert, string text)
    {
        ToSignin();
        Run("type Signin/account " + account);
        Run("type Signin/password " + password);
        Assert.Equal(text, Text("Signin/" + alert));
        Assert.Contains("btn_signin [button disabled]", Run("show"));
    }

    [Fact]
    public void SearchbarHintsEachAnswer()
    {
        string a = NewUser(), b = NewUser();
        Befriend(a, b);
        JoinRoom(a);
        SignIn(a);
        Run("click btn_search");
        // The last row expects a to already be in group 1.
        foreach (var (input, button, hint) in new[] {
            ("nobody", "btn_addfriend", "账号不存在！"), (a, "btn_addfriend", "不允许添加自己为好友！"),
            (b, "btn_addfriend", "你们已经是好友了，不必重复添加"), ("1a", "btn_addroom", "群号只能为数字"),
            ("99", "btn_addroom", "群号错误！"), ("1", "btn_addroom", "你已经在该群了！") })
        {
            Run("type Searchbar/input " + input);
            Run("click " + button);
            // Waiting for each hint before typing the next input keeps an earlier hint from
            // satisfying a later row.
            Until(() => Text("resboard/hint") == hint);
        }
    }

    [Fact]
    public void ReceiveDropsBadLengthAndBadJsonAndReadsALongBody()
    {
        ToSignin();
        // Stopping the server makes the client show ConAlert, and clicking its OK button makes it
        // connect again on port 8011.
        server.Stop();
        Until(() => Shown("ConAlert/box"));
        var fake = new TcpListener(IPAddress.Loopback, 8011);
        fake.Start();
        Run("click ConAlert/box/btn_ok");
        Until(fake.Pending);
        using (Socket conn = fake.AcceptSocket())
        {
            // All three frames go out in one send: an empty body, malformed JSON, and a body
            // padded past 70000 bytes; only the last should be read, as act 4 with state false.
            conn.Send(Peer.Frame("").Concat(Peer.Frame("{bad json"))
                .Concat(Peer.Frame("{\"act\":4,\"state\":false,\"pad\":\"" + new string('x', 70000) + "\"}")).ToArray());
            Until(() => Shown("Alert_Singin"));
            // The connection stays up after the two bad frames.
            Assert.True(Client.isConnect);
        }
        // Leaving the using block closes the socket, which brings ConAlert back.
        Until(() => Shown("ConAlert/box"));
        fake.Stop();
        server.Listen(8011);
        Run("click ConAlert/box/btn_ok");
        Assert.True(Client.isConnect);
    }

    [Fact]
    public void ConstCachesAreKeptPerUser()
    {
        string a = NewUser(), b = NewUser();
        Befriend(a, b);
        using var friend = new Peer(b);
        SignIn(a);
        friend.Send(new { act = 2, id = MyId, text = "for a" });
        // The message arrives asynchronously, so the test polls the log.
        Until(() => Const.GetFriendChatLogByID(friend.id).Count == 1);
        SignIn(NewUser());
        // The new user has no log for friend.id, yet Getname still returns b's name.
        Assert.Equal(0, Const.GetFriendChatLogByID(friend.id).Count);
        Assert.Equal("Name" + b, Const.Getname(friend.id));
        SignIn(a);
        // Signing back in as a brings the cached message back, and ToJson renders it as a quoted
        // "id.text" string.
        Assert.Equal("\"" + friend.id + ".for a\"", Const.GetFriendChatLogByID(friend.id)[0].ToJson());
    }
}
