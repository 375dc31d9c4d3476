/*
 * Keeps one persistent server connection and the signed-in user's data for the whole app, shared
 * through static fields. A background thread reads framed messages (a 12-byte header whose first
 * four bytes hold a big-endian length, then UTF-8 JSON) and queues them under a lock. Update, on
 * the main thread, restarts that thread while connected and dispatches one queued message per
 * frame by its "act" code. The handlers update UI singletons and Const caches. Outgoing requests
 * are JSON framed by WriteMessage. Reads and writes both set isConnect, which ConAlert polls to
 * offer a reconnect.
 */
using System;
using System.Threading;
using System.Text;
using System.Net;
using LitJson;
using System.Collections.Generic;
using UnityEngine;

public class Client : MonoBehaviour
{
    /// <summary>
    /// Set once by the first Client instance and reused by every script after scene loads.
    /// </summary>
    public static TcpClient client;
    public static bool isSignin;
    /// <summary>
    /// Written by the receive thread and by WriteMessage, and read each frame by Update and
    /// ConAlert; false means the last read or write failed.
    /// </summary>
    public static bool isConnect;
    /// <summary>
    /// The sign-in reply, extended with friList, roomList, memberList and account; the maps are
    /// keyed by id as a string.
    /// </summary>
    public static JsonData userData;
    Thread recvThread;
    static object taskpoollock = new object();
    /// <summary>
    /// Messages parsed on the receive thread and waiting for the main thread; touched only under
    /// taskpoollock.
    /// </summary>
    static Queue<JsonData> taskpool;

    void Start()
    {
        // Only the first instance opens the connection and survives scene loads; later copies
        // destroy themselves, so there is one socket and one receive thread.
        if (client == null)
        {
            DontDestroyOnLoad(gameObject);
            taskpool = new Queue<JsonData>();
            isSignin = false;
            client = new TcpClient(Environment.GetEnvironmentVariable("CHAT_SERVER") ?? "203.0.113.10", 8011);
            recvThread = new Thread(new ThreadStart(MainReceive));
            // If Connect fails, no reading starts, and ConAlert sees isConnect false and offers a
            // reconnect.
            isConnect = client.Connect();
            if (isConnect)
                recvThread.Start();
        }
        else
        {
            enabled = false;
            Destroy(gameObject);
        }
    }

    private void Update()
    {
        // Restarts reading once isConnect is true again, for example after ConAlert.Reconnect. A
        // thread that has ended or was never started reports not alive, so both cases get a fresh
        // thread.
        if (isConnect && recvThread.IsAlive == false)
        {
            recvThread = new Thread(new ThreadStart(MainReceive));
            recvThread.Start();
        }
        // At most one queued message is handled per frame, so a burst of 10 messages takes 10
        // frames.
        DealTask();
    }

    private void DealTask()
    {
        JsonData json = GetTask();
        if(json != null)
        {
            // Unknown act codes fall through silently, and ACT_REMOVEF and ACT_ADDFAID are
            // dequeued and dropped.
            switch((Const.Act)(int)json["act"])
            {
                case Const.Act.ACT_ACKSIGNUP:
                    ACKSignup(ref json);
                    break;
                case Const.Act.ACT_ACKSIGNIN:
                    ACKSignin(ref json);
                    break;
                case Const.Act.ACT_ADDFA:
                    AddFriendA(ref json);
                    break;
                case Const.Act.ACT_ADDFB:
                    AddFriendB(ref json);
                    break;
                case Const.Act.ACT_ACKADDFA:
                    AckAddFriendA(ref json);
                    break;
                case Const.Act.ACT_ADDRA:
                    AddRoomA(ref json);
                    break;
                case Const.Act.ACT_ACKADDRA:
                    AckAddRoomA(ref json);
                    break;
                case Const.Act.ACT_ADDRB:
                    AddRoomB(ref json);
                    break;
                case Const.Act.ACT_CHATF:
                    RecvMessageByFriend(ref json);
                    break;
                case Const.Act.ACT_CHATR:
                    RecvMessageByRoom(ref json);
                    break;
                case Const.Act.ACT_ONLINECNT:
                    Siderbar.self.SetOnlineCnt((int)json["cnt"]);
                    break;
                case Const.Act.ACT_FRISTATE:
                    // Status updates for ids not in the sidebar's friend list are ignored.
                    if(Siderbar.self.friends.ContainsKey((int)json["id"]))
                    Siderbar.self.friends[(int)json["id"]].SetFriState((Const.UserState)(int)json["state"]);
                    break;
                case Const.Act.ACT_GETLOG:
                    GetChatLog(ref json);
                    break;
                case Const.Act.ACT_GETNAME:
                    Const.Setname((int) json["id"], json["name"].ToString());
                    break;
                case Const.Act.ACT_GETRNAME:
                    Const.SetRoomname((int)json["id"], json["name"].ToString());
                    break;
                case Const.Act.ACT_GETMEMBER:
                    // The member array is cached under the room id string before the chat view
                    // loads it.
                    userData["memberList"][((int)json["id"]).ToString()] = json["members"];
                    ChatView.self.LoadMembers((int)json["id"]);
                    break;
                case Const.Act.ACT_GETSTATUS:
                    InformationBox.self.SetStatus(ref json);
                    break;
                case Const.Act.ACT_REMOVEF:
                    break;
                case Const.Act.ACT_ADDFAID:
                    break;
            }
        }
    }

    /// <summary>
    /// Asks for a room's history starting at the given time; the reply comes back as ACT_GETLOG and
    /// is handled by GetChatLog.
    /// </summary>
    void QuestChatLog(int id, string timestamp)
    {
        JsonData json = new JsonData();
        json["act"] = (int)Const.Act.ACT_GETLOG;
        json["id"] =  id;
        json["starttime"] = timestamp;
        WriteMessage(json.ToJson());
    }

    void ACKSignin(ref JsonData json)
    {
        // On success the whole reply becomes userData. Null friend and room maps are replaced with
        // empty objects, so later inserts and key loops work.
        if ((bool)json["state"])
        {
            userData = json;
            if (userData["friList"] == null)
                userData["friList"] = JsonMapper.ToObject("{}");
            if (userData["roomList"] == null)
                userData["roomList"] = JsonMapper.ToObject("{}");
            // Room 0's log is reset to empty on every sign-in.
            Const.SetRoomChatLogByID(0, JsonMapper.ToObject("[]"));
            userData["account"] = Signin.self.account.text;
            userData["memberList"] = JsonMapper.ToObject("{}");
            // Room keys are parsed back to ints, and history is requested for each room from its
            // last stored time.
            foreach (string rid in userData["roomList"].Keys)
            {
                int id = int.Parse(rid);
                QuestChatLog(id, Const.GetRoomLastTime(id));
            }
            Signin.self.SigninSuccess();
            // isSignin turns true only after the sign-in UI has been told of success.
            isSignin = true;
        }
        else
        {
            Signin.self.SigninFailed();
        }
    }

    void ACKSignup(ref JsonData json)
    {
        if ((bool)json["state"])
        {
            Signup.self.SignupSuccess();
        }
        else
        {
            Signup.self.SignupFailed();
        }
    }

    void RecvMessageByFriend(ref JsonData json)
    {
        // The message is logged under the sender's id before the friend check, so text from an id
        // not in the sidebar is kept but not shown.
        int id = (int)json["id"];
        LogMessage(id, id, json["text"].ToString());
        if (!Siderbar.self.friends.ContainsKey(id))
            return;
        // The message is shown inline only when the open chat view is this friend's private chat;
        // otherwise the friend item is flagged and previews the text.
        if (ChatView.self.gameObject.activeSelf && !ChatView.self.isRoom && ChatView.self.id == id)
        {
            ChatView.self.FlushOneMessage(json["text"].ToString(), id);
        }
        else
        {          
            Siderbar.self.friends[id].MessageHint();
            Siderbar.self.friends[id].text.text = json["text"].ToString();
        }
    }

    void AddFriendA(ref JsonData json)
    {
        // Room id 0 and false are passed here, while AddRoomA passes a room id and true for the
        // same call.
        RequestArea.self.AddRequest((int)json["id"], (string)json["name"], 0, false);
    }

    void AckAddFriendA(ref JsonData json)
    {
        // Result hints appear only while the search bar and its result board are both active;
        // state codes not listed leave the hint unchanged.
        if (!(Searchbar.self.resboard.activeSelf && Searchbar.self.gameObject.activeSelf))
            return;
        switch ((int)json["state"])
        {
            case 0:
                Searchbar.self.hint.text = "发送成功";
                break;
            case -1:
                Searchbar.self.hint.text = "账号不存在！";
                break;
            case -2:
                Searchbar.self.hint.text = "不允许添加自己为好友！";
                break;
            case -3:
                Searchbar.self.hint.text = "你们已经是好友了，不必重复添加";
                break;
            default:
                break;
        }
    }

    void AddFriendB(ref JsonData json)
    {
        // The new friend is stored under its id as a string, then the item that AddFriendItem
        // registers under that id in friends is flagged.
        userData["friList"][((int)json["id"]).ToString()] = json["name"].ToString();
        Siderbar.self.AddFriendItem((int)json["id"], json["name"].ToString());
        Siderbar.self.friends[(int)json["id"]].MessageHint();
    }

    void AddRoomA(ref JsonData json)
    {
        // The name is only requested here; its ACT_GETNAME reply arrives later, so the request is
        // added with an empty name.
        if (Const.Getname((int)json["uid"]) == "")
            GetName((int)json["uid"]);
        RequestArea.self.AddRequest((int)json["uid"], "", (int)json["rid"], true);
    }

    void AckAddRoomA(ref JsonData json)
    {
        // Shown only while the search bar and result board are both active, as in AckAddFriendA.
        if (!(Searchbar.self.resboard.activeSelf && Searchbar.self.gameObject.activeSelf))
            return;
        switch ((int)json["state"])
        {
            case 0:
                Searchbar.self.hint.text = "发送成功";
                break;
            case -1:
                Searchbar.self.hint.text = "群号错误！";
                break;
            case -2:
                Searchbar.self.hint.text = "你已经在该群了！";
                break;
            default:
                break;
        }
    }

    void AddRoomB(ref JsonData json)
    {
        // When the joiner is the signed-in user, the room goes to the sidebar with whatever name
        // Const holds now, since GetRoomName's reply comes later.
        if ((int)json["uid"] == (int)userData["id"])
        {
            GetRoomName((int)json["rid"]);
            Siderbar.self.AddRoomItem((int)json["rid"], Const.GetRoomname((int)json["rid"]));
        }
        else if(userData["memberList"].ContainsKey(((int)json["rid"]).ToString()))
        {
            userData["memberList"][((int)json["rid"]).ToString()].Add(JsonMapper.ToObject(JsonMapper.ToJson(new object[] { (int)json["uid"], Const.Getname((int)json["uid"]) })));
            if (Const.Getname((int)json["uid"]) == "")
                GetName((int)json["uid"]);
            ChatView.self.AddMembers((int)json["rid"], (int)json["uid"], Const.Getname((int)json["uid"]));
        }
    }

    void RecvMessageByRoom(ref JsonData json)
    {
        int id = (int)json["id"];
        // sender is a pair of id and name; the name is cached before logging, so LogMessage finds
        // it and sends no name request.
        int sender = (int)json["sender"][0];
        Const.Setname(sender, json["sender"][1].ToString());
        // Room 0 never advances its last time.
        if(id != 0)
            Const.SetRoomLastTime(id, json["sendtime"].ToString());
        LogMessage(id, sender, json["text"].ToString(), true);
        if (ChatView.self.gameObject.activeSelf && ChatView.self.isRoom && ChatView.self.id == id)
        {
            ChatView.self.FlushOneMessage(json["text"].ToString(), sender);
        }
        else
        {
            // Otherwise the room item is flagged and previews the text.
            Siderbar.self.rooms[id].MessageHint();
            Siderbar.self.rooms[id].text.text = json["text"].ToString();
        }
    }

    void GetChatLog(ref JsonData json)
    {
        int id = (int)json["id"];
        // Each chatlog entry is [senderId, text]. All entries are logged in order, and only after
        // the last one is the room flagged, its last time set from the reply's time and its
        // preview set to "name : text". An empty chatlog changes nothing.
        for (int i = 0; i < json["chatlog"].Count; i++)
        {
            LogMessage(id, (int)json["chatlog"][i][0], json["chatlog"][i][1].ToString(), true);
            if (i == json["chatlog"].Count - 1)
            {
                Siderbar.self.rooms[id].MessageHint();
                Const.SetRoomLastTime(id, json["time"].ToString());
                Siderbar.self.rooms[id].text.text = Const.Getname((int)json["chatlog"][i][0]) + " : " + json["chatlog"][i][1].ToString();
            }
        }
    }

    public static void memcpy(byte[] target, byte[] source, int offset, int size)
    {
        // Copies up to size bytes of source into target from offset, clamped so it stays inside
        // both arrays. For example, a 4-byte source with size 12 and offset 0 copies 4 bytes.
        offset = Mathf.Min(offset, target.Length - 1);
        size = Mathf.Min(size, Mathf.Min(source.Length, target.Length - offset));
        int start = 0;
        while (size-- > 0)
        {
            target[offset++] = source[start++];
        }
    }

    public static void GetName(int id)
    {
        JsonData json = new JsonData();
        json["act"] = (int)Const.Act.ACT_GETNAME;
        json["id"] = id;
        WriteMessage(json.ToJson());
    }

    public static void GetRoomName(int id)
    {
        JsonData json = new JsonData();
        json["act"] = (int)Const.Act.ACT_GETRNAME;
        json["id"] = id;
        WriteMessage(json.ToJson());
    }

    public static void GetMember(int rid)
    {
        JsonData json = new JsonData();
        json["act"] = (int)Const.Act.ACT_GETMEMBER;
        json["id"] = rid;
        WriteMessage(json.ToJson());
    }

    public static void GetStatus(int id)
    {
        JsonData json = new JsonData();
        json["act"] = (int)Const.Act.ACT_GETSTATUS;
        json["id"] = id;
        WriteMessage(json.ToJson());
    }

    public static  void AddFriAID(int id)
    {
        JsonData json = new JsonData();
        json["act"] = (int)Const.Act.ACT_ADDFAID;
        json["id"] = id;
        WriteMessage(json.ToJson());
    }

    public static bool WriteMessage(string json)
    {
        // A fresh, zeroed buffer each call leaves header bytes 4 to 11 at zero.
        byte[] buffer = new byte[65535];
        int length = Encoding.UTF8.GetByteCount(json);
        print("write : " + json);
        // Only the four bytes of the big-endian length are copied. For example, {"act":1} is 9
        // bytes, giving the header 00 00 00 09 and 21 bytes sent.
        memcpy(buffer, BitConverter.GetBytes(IPAddress.HostToNetworkOrder(length)), 0, 12);
        memcpy(buffer, Encoding.UTF8.GetBytes(json), 12, length);
        // The write result also drives isConnect, so a failed send triggers the reconnect prompt.
        bool ret = client.Write(buffer, length + 12);
        if (ret == false)
        {
            isConnect = false;
            return ret;
        }
        else
            isConnect = true;
        return ret;
    }

    public static void LogMessage(int id, int sender, string message, bool isRoom = false)
    {
        // Appends "sender.message" to the room or friend log kept by Const and stores it back;
        // sender 5 with "hi" gives "5.hi". Room messages also request the sender's name when it
        // isn't cached.
        JsonData chatlog;
        if (isRoom)
        {
            chatlog = Const.GetRoomChatLogByID(id);
            chatlog.Add(sender.ToString() + "." + message);
            if(Const.Getname(sender) == "")
                GetName(sender);
            Const.SetRoomChatLogByID(id, chatlog);
        }
        else
        {
            chatlog = Const.GetFriendChatLogByID(id);
            chatlog.Add(sender.ToString() + "." + message);
            Const.SetFriendChatLogByID(id, chatlog);
        }
    }

    // 任务池：写入，出队
    static void AddTask(JsonData json)
    {
        // Called only from the receive thread, while GetTask runs on the main thread, so both take
        // the same lock.
        lock (taskpoollock)
        {
            taskpool.Enqueue(json);
        }
    }

    static JsonData GetTask()
    {
        // Returns null when the queue is empty, which DealTask treats as nothing to do.
        JsonData json = null;
        lock (taskpoollock)
        {
            if (taskpool.Count > 0)
            {
                json = taskpool.Dequeue();
            }
        }
        return json;
    }

    // 子线程接收数据，存储
    void MainReceive()
    {
        // The buffer is reused for every message that fits it; each message is parsed into its
        // own JsonData before the next read. The loop ends only on a disconnect result and leaves
        // isConnect false; invalid messages are skipped.
        byte[] buffer = new byte[65535];
        print("do recv");
        while (true)
        {
            JsonData json = new JsonData();
            int ret = ReadOneMessage(buffer, ref json);
            if (ret == -1)
            {
                isConnect = false;
                print("recv thread over!");
                break;
            }
            isConnect = true;
            if (ret != 1)
            {
                AddTask(json);
            }
        }
    }

    //-1 服务器断线  1这次的消息无效  0读到有效消息，正常退出
    int ReadOneMessage(byte[] buffer, ref JsonData json)
    {
        int len;
        // A header of bytes 00 00 01 00 gives a length of 256, which is then read from offset 12.
        int ret = client.Read(buffer, 0, 12);    //读取12字节，头部为数据体长度
        if (ret == -1)
        {
            // A -1 read counts as one invalid message, not a disconnect; only a 0 read ends the
            // receive loop.
            return 1;
        }
        if (ret == 0)
        {
            return -1;
        }
        len = System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, 0));
        print("len :" + len);
        // A length of zero drops the message; a body over 65523 bytes (the buffer minus the header)
        // is read into a buffer of its own size, so the next header is read where it starts.
        if (len <= 0)
        {
            print("len is illegal !");
            return 1;
        }
        if (len > buffer.Length - 12)
            buffer = new byte[len + 12];
        printHead(buffer);
        ret = client.Read(buffer, 12, len);
        if (ret == -1)
        {
            return 1;
        }
        if (ret == 0)
        {
            return -1;
        }
        try
        {
            // Malformed JSON is reported as an invalid message, so the loop keeps reading.
            json = JsonMapper.ToObject(Encoding.UTF8.GetString(buffer, 12, len));
        }catch(JsonException)
        {
            print("json error!");
            return 1;
        }
        print("recv json : \n" + json.ToJson());
        return 0;
    }

    void printHead(byte[] buffer)
    {
        // Logs the 12 header bytes as decimal values.
        string s = "";
        for(int i = 0;i < 12; i++)
        {
            s = s + buffer[i] + " ";
        }
        print("head : " + s);
    }    
}
