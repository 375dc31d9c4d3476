/*
 * Stand-in for the chat server the client talks to, which can't be had here: a console program
 * that listens on 127.0.0.1 (port 8011, or the first argument), speaks the client's framing (a
 * 12-byte header whose first 4 bytes hold the big-endian body length, then UTF-8 JSON) and answers
 * the acts of Const.Act with its state in memory. Rooms and their admins come from seed.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LitJson;
using A = Const.Act;

public class ChatServer
{
    class User
    {
        public int id;
        public string account, name, password, createtime, lastsignin = "";
        public HashSet<int> friends = new HashSet<int>();
        public List<object> held = new List<object>();
        public Socket conn;
    }

    class Room
    {
        public int id;
        public string name;
        public List<int> members = new List<int>();
        public List<(string time, int uid, string text)> log = new List<(string, int, string)>();
    }

    readonly List<User> users = new List<User>();
    readonly Dictionary<int, Room> rooms = new Dictionary<int, Room>();
    TcpListener listener;
    readonly List<Socket> conns = new List<Socket>();
    long lastTick;

    public static void Main(string[] args)
    {
        var server = new ChatServer(args.Length > 0 ? int.Parse(args[0]) : 8011, Path.Combine(AppContext.BaseDirectory, "seed.json"));
        Console.WriteLine("chat server on 127.0.0.1:" + ((IPEndPoint)server.listener.LocalEndpoint).Port);
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Reads the seed file and starts listening: {"users": [[account, name, password]],
    /// "rooms": [[rid, name, admin account]]}.</summary>
    public ChatServer(int port, string seedFile)
    {
        JsonData seed = JsonMapper.ToObject(File.ReadAllText(seedFile));
        foreach (JsonData u in seed["users"])
            SignUp(u[0].ToString(), u[1].ToString(), u[2].ToString());
        foreach (JsonData r in seed["rooms"])
            rooms[(int)r[0]] = new Room { id = (int)r[0], name = r[1].ToString(), members = { users.First(u => u.account == r[2].ToString()).id } };
        Listen(port);
    }

    /// <summary>Starts listening; the state stays across Stop and Listen, as a stored one would.</summary>
    public void Listen(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        TcpListener current = listener;
        new Thread(() => Accept(current)) { IsBackground = true }.Start();
    }

    /// <summary>Stops listening and drops every connection.</summary>
    public void Stop()
    {
        listener.Stop();
        lock (this)
            conns.ForEach(c => c.Close());
    }

    /// <summary>Accepts until the listener stops.</summary>
    void Accept(TcpListener listener)
    {
        try
        {
            while (true)
            {
                Socket conn = listener.AcceptSocket();
                lock (this)
                    conns.Add(conn);
                new Thread(() => Serve(conn)) { IsBackground = true }.Start();
            }
        }
        catch (Exception) { }
    }

    void Serve(Socket conn)
    {
        var header = new byte[12];
        try
        {
            while (ReadAll(conn, header))
            {
                var body = new byte[IPAddress.NetworkToHostOrder(BitConverter.ToInt32(header, 0))];
                if (!ReadAll(conn, body))
                    break;
                lock (this)
                {
                    try { Handle(conn, JsonMapper.ToObject(Encoding.UTF8.GetString(body))); }
                    catch (Exception e) { Console.Error.WriteLine(e); }
                }
            }
        }
        catch (Exception) { }
        lock (this)
        {
            conns.Remove(conn);
            User user = users.FirstOrDefault(u => u.conn == conn);
            if (user != null)
            {
                user.conn = null;
                SendStateToFriends(user, Const.UserState.OFFLINE);
                SendOnlineCount();
            }
        }
        conn.Close();
    }

    static bool ReadAll(Socket conn, byte[] buffer)
    {
        for (int got = 0, n; got < buffer.Length; got += n)
            if ((n = conn.Receive(buffer, got, buffer.Length - got, SocketFlags.None)) == 0)
                return false;
        return true;
    }

    static void Send(Socket conn, object message)
    {
        byte[] body = Encoding.UTF8.GetBytes(JsonMapper.ToJson(message));
        var frame = new byte[12 + body.Length];
        BitConverter.GetBytes(IPAddress.HostToNetworkOrder(body.Length)).CopyTo(frame, 0);
        body.CopyTo(frame, 12);
        try { conn.Send(frame); }
        catch (Exception) { }
    }

    void Send(User user, object message)
    {
        if (user.conn != null)
            Send(user.conn, message);
    }

    /// <summary>Sends now when the user is online, else at the user's next sign-in.</summary>
    void SendOrHold(User user, object message)
    {
        if (user.conn == null)
            user.held.Add(message);
        Send(user, message);
    }

    void SendStateToFriends(User user, Const.UserState state)
    {
        foreach (User f in Online().Where(f => user.friends.Contains(f.id)))
            Send(f, new { act = (int)A.ACT_FRISTATE, id = user.id, state = (int)state });
    }

    IEnumerable<User> Online() => users.Where(u => u.conn != null);
    User ById(int id) => users.FirstOrDefault(u => u.id == id);
    void SendOnlineCount()
    {
        var online = Online().ToList();
        online.ForEach(u => Send(u, new { act = (int)A.ACT_ONLINECNT, cnt = online.Count }));
    }

    string Now()
    {
        lastTick = Math.Max(DateTime.Now.Ticks, lastTick + 1);
        return new DateTime(lastTick).ToString("yyyy-MM-dd HH:mm:ss.fffffff");
    }

    bool SignUp(string account, string name, string password)
    {
        if (users.Any(u => u.account == account))
            return false;
        users.Add(new User { id = users.Count + 1, account = account, name = name, password = password, createtime = Now() });
        return true;
    }

    void Handle(Socket conn, JsonData json)
    {
        User me = users.FirstOrDefault(u => u.conn == conn);
        switch ((A)(int)json["act"])
        {
            case A.ACT_SIGNUP:
                bool created = SignUp(json["account"].ToString(), json["name"].ToString(), json["password"].ToString());
                Send(conn, new { act = (int)A.ACT_ACKSIGNUP, state = created });
                break;
            case A.ACT_SIGNIN:
                me = users.FirstOrDefault(u => u.account == json["account"].ToString() && u.password == json["password"].ToString());
                if (me == null)
                {
                    Send(conn, new { act = (int)A.ACT_ACKSIGNIN, state = false });
                    break;
                }
                me.conn = conn;
                me.lastsignin = Now();
                var friList = me.friends.ToDictionary(f => f.ToString(), f => ById(f).name);
                var roomList = rooms.Values.Where(r => r.members.Contains(me.id)).ToDictionary(r => r.id.ToString(), r => r.name);
                Send(conn, new { act = (int)A.ACT_ACKSIGNIN, state = true, id = me.id, name = me.name,
                    friList = friList.Count > 0 ? friList : null, roomList = roomList.Count > 0 ? roomList : null });
                foreach (int f in me.friends)
                    Send(conn, new { act = (int)A.ACT_FRISTATE, id = f, state = (int)(ById(f).conn != null ? Const.UserState.ONLINE : Const.UserState.OFFLINE) });
                SendStateToFriends(me, Const.UserState.ONLINE);
                SendOnlineCount();
                me.held.ForEach(m => Send(conn, m));
                me.held.Clear();
                break;
            case A.ACT_CHATF:
                SendOrHold(ById((int)json["id"]), new { act = (int)A.ACT_CHATF, id = me.id, text = json["text"].ToString() });
                break;
            case A.ACT_ADDFA:
            case A.ACT_ADDFAID:
                bool byAccount = (int)json["act"] == (int)A.ACT_ADDFA;
                User target = byAccount ? users.FirstOrDefault(u => u.account == json["account"].ToString()) : ById((int)json["id"]);
                int state = target == null ? -1 : target == me ? -2 : me.friends.Contains(target.id) ? -3 : 0;
                Send(conn, new { act = (int)(byAccount ? A.ACT_ACKADDFA : A.ACT_ADDFAID), state });
                if (state == 0)
                    SendOrHold(target, new { act = (int)A.ACT_ADDFA, id = me.id, name = me.name });
                break;
            case A.ACT_ADDFB:
                User requester = ById((int)json["id"]);
                requester.friends.Add(me.id);
                me.friends.Add(requester.id);
                Send(requester, new { act = (int)A.ACT_ADDFB, id = me.id, name = me.name });
                break;
            case A.ACT_CHATR:
                int rid = (int)json["id"];
                string time = Now(), text = json["text"].ToString();
                if (rid != 0)
                    rooms[rid].log.Add((time, me.id, text));
                var chat = new { act = (int)A.ACT_CHATR, id = rid, sender = new object[] { me.id, me.name }, sendtime = time, text };
                foreach (User u in rid == 0 ? Online().ToList() : Online().Where(u => rooms[rid].members.Contains(u.id)).ToList())
                    Send(u, chat);
                break;
            case A.ACT_GETLOG:
                var log = rooms[(int)json["id"]].log.Where(m => string.CompareOrdinal(m.time, json["starttime"].ToString()) > 0).ToList();
                Send(conn, new { act = (int)A.ACT_GETLOG, id = (int)json["id"], chatlog = log.Select(m => new object[] { m.uid, m.text }).ToArray(),
                    time = log.Count > 0 ? log.Last().time : json["starttime"].ToString() });
                break;
            case A.ACT_ADDRA:
                Room room = rooms.GetValueOrDefault((int)json["rid"]);
                int joinState = room == null ? -1 : room.members.Contains(me.id) ? -2 : 0;
                Send(conn, new { act = (int)A.ACT_ACKADDRA, state = joinState });
                if (joinState == 0)
                    SendOrHold(ById(room.members[0]), new { act = (int)A.ACT_ADDRA, uid = me.id, rid = room.id });
                break;
            case A.ACT_ADDRB:
                Room joined = rooms[(int)json["rid"]];
                if (!joined.members.Contains((int)json["uid"]))
                    joined.members.Add((int)json["uid"]);
                foreach (User u in Online().Where(u => joined.members.Contains(u.id)).ToList())
                    Send(u, new { act = (int)A.ACT_ADDRB, uid = (int)json["uid"], rid = joined.id });
                break;
            case A.ACT_GETNAME:
                Send(conn, new { act = (int)A.ACT_GETNAME, id = (int)json["id"], name = ById((int)json["id"])?.name ?? "" });
                break;
            case A.ACT_GETRNAME:
                Send(conn, new { act = (int)A.ACT_GETRNAME, id = (int)json["id"], name = rooms.GetValueOrDefault((int)json["id"])?.name ?? "" });
                break;
            case A.ACT_GETMEMBER:
                Send(conn, new { act = (int)A.ACT_GETMEMBER, id = (int)json["id"],
                    members = rooms[(int)json["id"]].members.Select(m => new object[] { m, ById(m).name }).ToArray() });
                break;
            case A.ACT_GETSTATUS:
                User who = ById((int)json["id"]);
                Send(conn, new { act = (int)A.ACT_GETSTATUS, id = who.id, who.name, who.account, email = "", who.createtime, who.lastsignin });
                break;
        }
    }
}
