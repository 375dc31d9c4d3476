using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LitJson;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One player in this process, as the player program joins the scripts, against the
/// server stand-in on 127.0.0.1; other users are raw sockets (Peer).</summary>
public static class App
{
    public static ChatServer server;
    static int users;

    static App()
    {
        // The PlayerPrefs stub writes PlayerPrefs.json to the working directory, so each test
        // process starts with no saved preferences.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Environment.SetEnvironmentVariable("CHAT_SERVER", "127.0.0.1");
        server = new ChatServer(8011, Path.Combine(AppContext.BaseDirectory, "seed.json"));
        Player.Load(0);
        Until(() => Client.isConnect);
    }

    public static string Run(string command)
    {
        string output = Player.Execute(command);
        PlayerLoop.Frame();
        return output;
    }

    /// <summary>
    /// The player picks an object by its position in PlayerLoop.Active(), so the index is taken
    /// from that same walk; an inactive object gives #-1.
    /// </summary>
    public static string Click(GameObject go) => Run("click #" + PlayerLoop.Active().ToList().IndexOf(go));

    public static void Until(Func<bool> done)
    {
        // The condition is checked before each frame, so one that already holds costs no frame;
        // otherwise a frame runs every 10 ms until 5 s have passed.
        for (DateTime end = DateTime.Now.AddSeconds(5); !done(); Thread.Sleep(10))
        {
            Assert.True(DateTime.Now < end, "timed out");
            PlayerLoop.Frame();
        }
    }

    public static bool Shown(string target) => Player.Find(target) != null;
    public static string Text(string target) => Player.Find(target)?.GetComponent<Text>()?.text;
    public static string[] Texts<T>(GameObject content, Func<T, Text> pick) =>
        content.transform.children.Select(c => pick(c.GetComponent<T>()).text).ToArray();

    public static string NewUser()
    {
        using var peer = new Peer();
        string account = "user" + Interlocked.Increment(ref users);
        peer.Send(new { act = 0, account, name = "Name" + account, password = "password1" });
        peer.Expect(Const.Act.ACT_ACKSIGNUP);
        return account;
    }

    public static void ToSignin()
    {
        if (Shown("btn_exit"))
            Player.Execute("click btn_exit");
        else
            SceneManager.LoadScene(0);
        // After LoadScene, the first frame rebuilds the scene at its end, and the second runs
        // Awake and Start on the new objects.
        PlayerLoop.Frame();
        PlayerLoop.Frame();
    }

    public static void SignIn(string account, string password = "password1")
    {
        ToSignin();
        Run("type Signin/account " + account);
        Run("type Signin/password " + password);
        Run("click btn_signin");
        Until(() => !string.IsNullOrEmpty(Text("Menu/uname")));
    }

    public static int MyId => (int)Client.userData["id"];

    public static void Befriend(string a, string b)
    {
        using Peer pa = new Peer(a), pb = new Peer(b);
        pa.Send(new { act = 5, account = b });
        pb.Expect(Const.Act.ACT_ADDFA);
        pb.Send(new { act = 6, id = pa.id });
        pa.Expect(Const.Act.ACT_ADDFB);
    }

    public static void JoinRoom(string account, string password = "password1", int rid = 1,
        string owner = "admin", string ownerPassword = "admin1234")
    {
        using Peer peer = new Peer(account, password), admin = new Peer(owner, ownerPassword);
        peer.Send(new { act = 17, rid });
        admin.Expect(Const.Act.ACT_ADDRA);
        admin.Send(new { act = 18, uid = peer.id, rid });
        peer.Expect(Const.Act.ACT_ADDRB);
    }
}

/// <summary>A user on a raw socket speaking the frames.</summary>
public class Peer : IDisposable
{
    readonly Socket socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
    readonly BlockingCollection<JsonData> inbox = new BlockingCollection<JsonData>();
    public int id;

    public Peer(string account = null, string password = "password1")
    {
        socket.Connect("127.0.0.1", 8011);
        new Thread(() =>
        {
            var stream = new NetworkStream(socket);
            try
            {
                // Each frame has a 12-byte header whose first four bytes give the body length in
                // network byte order; the other eight bytes are read and ignored.
                for (byte[] header = new byte[12]; ; )
                {
                    stream.ReadExactly(header);
                    var body = new byte[IPAddress.NetworkToHostOrder(BitConverter.ToInt32(header, 0))];
                    stream.ReadExactly(body);
                    inbox.Add(JsonMapper.ToObject(Encoding.UTF8.GetString(body)));
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        if (account != null)
        {
            Send(new { act = 1, account, password });
            id = (int)Expect(Const.Act.ACT_ACKSIGNIN)["id"];
        }
    }

    public void Send(object message) => socket.Send(Frame(JsonMapper.ToJson(message)));

    /// <summary>
    /// For the body {} this gives 00 00 00 02, then eight zero bytes, then the two body bytes: 14
    /// bytes in all.
    /// </summary>
    public static byte[] Frame(string body) =>
        BitConverter.GetBytes(IPAddress.HostToNetworkOrder(Encoding.UTF8.GetByteCount(body)))
            .Concat(new byte[8]).Concat(Encoding.UTF8.GetBytes(body)).ToArray();

    /// <summary>The next message of that act, skipping others.</summary>
    public JsonData Expect(Const.Act act)
    {
        // Messages of other acts are taken off the queue and lost, and the 5 s limit applies to
        // each wait for a next message.
        while (inbox.TryTake(out JsonData message, 5000))
            if ((int)message["act"] == (int)act)
                return message;
        throw new TimeoutException(act.ToString());
    }

    public void Dispose() => socket.Close();
}
