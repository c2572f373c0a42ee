// Stand-in for the game server, which is not part of this library: it listens on 127.0.0.1 at the
// port given as its argument, decrypts each message a client sends, prints it and sends it back
// with the same order and the decrypted body.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;



    class GameServer
    {
        static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("stand-in game server on 127.0.0.1:" + args[0]);
            while (true)
            {
                new Thread(Serve).Start(listener.AcceptTcpClient());
            }
        }

        static void Serve(object obj)
        {
            using (TcpClient client = (TcpClient)obj)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    MessageDate msg = new MessageDate();
                    byte[] head = new byte[MessageDate.MessageHeadSize];
                    while (ReadAll(stream, head) && msg.byte2MessageHead(head))
                    {
                        msg.MessageValue = new byte[msg.MessageSize];
                        if (!ReadAll(stream, msg.MessageValue))
                        {
                            break;
                        }
                        msg.EncryptMsg(msg);
                        Console.WriteLine("order " + msg.MessageOrder + ": " + Encoding.UTF8.GetString(msg.MessageValue));
                        byte[] reply = new byte[MessageDate.MessageHeadSize + msg.MessageSize];
                        msg.MessageHead2Byte(reply);
                        Array.Copy(msg.MessageValue, 0, reply, MessageDate.MessageHeadSize, msg.MessageSize);
                        stream.Write(reply, 0, reply.Length);
                    }
                }
                catch (IOException e)
                {
                    Console.WriteLine("client dropped: " + e.Message);
                }
            }
        }

        // Fills buf from stream; false when the client closes first.
        static bool ReadAll(NetworkStream stream, byte[] buf)
        {
            for (int got = 0, n; got < buf.Length; got += n)
            {
                n = stream.Read(buf, got, buf.Length - got);
                if (n == 0)
                {
                    return false;
                }
            }
            return true;
        }
    }
