// What a game client does with clientSocket: connect, send each word, print the replies, disconnect.
// Arguments: the server's address, its port, then the words to send.
using System;
using System.Text;
using System.Threading;



    class Example
    {
        static void Main(string[] args)
        {
            clientSocket sock = new clientSocket(args[0], int.Parse(args[1]), 0);
            int finished = -1;
            sock.ConnectFinish += (s, ok) => { Console.WriteLine("connect finished: " + ok); finished = ok ? 1 : 0; };
            sock.SocketError += (s, error) => Console.WriteLine("socket error: " + error);
            sock.SocketClose += s => Console.WriteLine("socket closed");
            sock.DataArrivaled2 += (s, log) => Console.WriteLine("log: " + log);
            sock.HeartEvent += () => Console.WriteLine("heart");
            clientSocket.ConnectTimeOut = 3000;
            sock.SockAsyncConnect();
            while (finished < 0)
            {
                Thread.Sleep(10);
            }
            if (finished == 0)
            {
                return;
            }
            sock.SetHeartTimeOver(5000, 30000);
            sock.OnHeart(1000);
            sock.CheckSockState();
            for (int i = 2; i < args.Length; i++)
            {
                byte[] body = Encoding.UTF8.GetBytes(args[i]);
                sock.GameHeart(1);
                sock.SendMessage(new MessageDate { MessageValue = body, MessageSize = body.Length });
            }
            // Replies come back in the order the words went out; a refused word gets none.
            int replies = 0;
            for (int waited = 0; replies < args.Length - 2 && waited < 3000; waited += 10)
            {
                MessageDate reply = sock.pre_Decode();
                if (reply == null)
                {
                    Thread.Sleep(10);
                    continue;
                }
                replies++;
                Console.WriteLine("reply " + reply.MessageOrder + ": " + Encoding.UTF8.GetString(reply.MessageValue));
            }
            sock.CheckSockState();
            sock.DisConnect();
            sock.ExitAPP();
        }
    }
