/*
 * One TCP connection to the chat server. Connect opens a fresh socket each call; Read fills
 * exactly size bytes and returns size, 0 when the server closed the connection, -1 when the read
 * failed or the connection is new; Write says whether all bytes were sent.
 */
using System;
using System.Net.Sockets;

public class TcpClient
{
    public Socket socket;
    private string ip;
    private int port;
    private Socket reading;

    public TcpClient(string ip, int port)
    {
        this.ip = ip;
        this.port = port;
    }

    public bool Connect()
    {
        socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            socket.Connect(ip, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public int Read(byte[] buffer, int offset, int size)
    {
        // The first read on a new connection fails, so that a message begun on the old one (Menu
        // reconnects while the receive thread runs) is dropped and not completed from the new one.
        Socket current = socket;
        if (current != reading)
        {
            reading = current;
            return -1;
        }
        try
        {
            for (int got = 0; got < size;)
            {
                int ret = current.Receive(buffer, offset + got, size - got, SocketFlags.None);
                if (ret == 0)
                    return 0;
                got += ret;
            }
            return size;
        }
        catch (Exception)
        {
            return -1;
        }
    }

    public bool Write(byte[] buffer, int size)
    {
        try
        {
            return socket.Send(buffer, size, SocketFlags.None) == size;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
