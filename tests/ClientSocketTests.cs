/*
 * Tests clientSocket and cirularqueue over real loopback TCP. Each link test starts a listener on
 * a free port, connects a clientSocket to it and passes both ends to the test body; socket events
 * are recorded as strings in arrival order and compared exactly. Tests that could end the process
 * run through AsAGame, which starts a child mono process that comes back in through Main with the
 * test's name. Timing rests on WaitFor polling and fixed sleeps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

    public class ClientSocketTests
    {
        // The test host lives on when a thread-pool thread throws, and a game does not, so the tests
        // that a fault could end that way run in a child process: this assembly, started with mono.
        static bool InChild;

        /// <summary>
        /// Entry point of the child process. InChild is set first so that AsAGame runs the job in
        /// place instead of starting another child. A failed assertion escapes Invoke unhandled, so
        /// the child exits with a nonzero code.
        /// </summary>
        static void Main(string[] args)
        {
            InChild = true;
            typeof(ClientSocketTests).GetMethod(args[0]).Invoke(new ClientSocketTests(), null);
        }

        static void AsAGame(string test, Action job)
        {
            if (InChild)
            {
                job();
                return;
            }
            // The assembly's CodeBase URI is turned into a local path and quoted so that spaces
            // survive.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + new Uri(typeof(ClientSocketTests).Assembly.CodeBase).LocalPath + "\" " + test);
            start.UseShellExecute = false;
            start.RedirectStandardError = true;
            Process child = Process.Start(start);
            // Standard error is read to the end before WaitForExit, so a child that fills the pipe
            // cannot block with the parent waiting on it. The text becomes the assertion message.
            string error = child.StandardError.ReadToEnd();
            child.WaitForExit();
            Assert.True(child.ExitCode == 0, error);
        }

        static void WaitFor(Func<bool> done)
        {
            // Polls every 10 ms, up to 500 times (about 5 s), and returns quietly on timeout, so
            // callers must assert afterwards.
            for (int i = 0; i < 500 && !done(); i++)
            {
                Thread.Sleep(10);
            }
        }

        static TcpListener Listen(int backlog = 10)
        {
            // Port 0 lets the system choose a free port; Port reads the chosen one back from
            // LocalEndpoint after Start.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start(backlog);
            return listener;
        }

        static int Port(TcpListener listener)
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        static int ClosedPort()
        {
            // The port was free a moment ago and now has no listener, so connecting to it is
            // expected to be refused.
            TcpListener listener = Listen();
            listener.Stop();
            return Port(listener);
        }

        static byte[] Frame(int order, string text)
        {
            // Builds wire bytes without encrypting, e.g. Frame(7, "hello") gives 05 00 07 00 then
            // the five body bytes, nine in all. The tests expect pre_Decode to return such a body
            // exactly as written.
            MessageDate msg = new MessageDate { MessageValue = Encoding.UTF8.GetBytes(text), MessageOrder = (UInt16)order };
            msg.MessageSize = msg.MessageValue.Length;
            byte[] buf = new byte[MessageDate.MessageHeadSize + msg.MessageSize];
            msg.MessageHead2Byte(buf);
            msg.MessageValue.CopyTo(buf, MessageDate.MessageHeadSize);
            return buf;
        }

        static MessageDate Message(string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            // MessageOrder is left at 0; SendStampsOrdersAndEncrypts expects the socket to set the
            // orders itself.
            return new MessageDate { MessageValue = body, MessageSize = body.Length };
        }

        static MessageDate Decode(clientSocket sock)
        {
            MessageDate msg = null;
            // Returns null if nothing decodes within WaitFor's limit.
            WaitFor(() => (msg = sock.pre_Decode()) != null);
            return msg;
        }

        // Runs job on a link that SockConnect made to a new listener. The server's end closes after
        // it, which ends the link if job did not.
        static void OnALink(Action<clientSocket, TcpClient> job)
        {
            TcpListener listener = Listen();
            clientSocket sock = new clientSocket("127.0.0.1", Port(listener), 0);
            sock.SockConnect();
            // SockConnect has already returned, so the link is waiting in the listener's backlog
            // when accepted.
            using (TcpClient server = listener.AcceptTcpClient())
            {
                job(sock, server);
            }
            // WaitFor does not assert here, so a link that stays up only costs time.
            WaitFor(() => !sock.Connected);
            listener.Stop();
        }

        static List<string> Record(clientSocket sock)
        {
            // Handlers may run off the test thread, hence the lock on every add.
            List<string> events = new List<string>();
            sock.SocketError += (s, e) => { lock (events) events.Add("error"); };
            sock.ConnectFinish += (s, ok) => { lock (events) events.Add("finish " + ok); };
            sock.SocketClose += s => { lock (events) events.Add("close"); };
            return events;
        }

        [Fact]
        public void SyncConnectReadsWhatTheServerWrites()
        {
            OnALink((sock, server) =>
            {
                Assert.True(sock.Connected);
                byte[] frame = Frame(7, "hello");
                server.GetStream().Write(frame, 0, frame.Length);
                MessageDate msg = Decode(sock);
                Assert.Equal(7, msg.MessageOrder);
                Assert.Equal("hello", Encoding.UTF8.GetString(msg.MessageValue));
            });

            // "localhost" sends the refused case through name resolution. SockConnect is expected
            // to report the error and then finish False before it returns.
            clientSocket refused = new clientSocket("localhost", ClosedPort(), 0);
            List<string> events = Record(refused);
            refused.SockConnect();
            Assert.Equal(new[] { "error", "finish False" }, events);
        }

        [Fact]
        public void AsyncConnectFinishesOnce()
        {
            TcpListener listener = Listen();
            clientSocket sock = new clientSocket("127.0.0.1", Port(listener), 0);
            List<string> events = Record(sock);
            sock.SockAsyncConnect();
            using (listener.AcceptTcpClient())
            {
                WaitFor(() => events.Count > 0);
                // The 100 ms pause gives a second ConnectFinish time to show up; exactly one is
                // required.
                Thread.Sleep(100);
                Assert.Equal(new[] { "finish True" }, events);
            }
            WaitFor(() => !sock.Connected);
            listener.Stop();

            clientSocket refused = new clientSocket("127.0.0.1", ClosedPort(), 0);
            events = Record(refused);
            refused.SockAsyncConnect();
            WaitFor(() => events.Count > 1);
            Assert.Equal(new[] { "error", "finish False" }, events);
        }

        [Fact]
        public void SendStampsOrdersAndEncrypts()
        {
            OnALink((sock, server) =>
            {
                List<string> events = Record(sock);
                // The 1025-byte body must raise an error. The first frame the server reads must
                // still carry order 0, so the refused message used up no order.
                sock.SendMessage(Message(new string('x', 1025)));
                Assert.Equal(new[] { "error" }, events);
                string[] texts = { "one", "two", "three" };
                foreach (string text in texts)
                {
                    sock.SendMessage(Message(text));
                }
                NetworkStream stream = server.GetStream();
                for (int order = 0; order < texts.Length; order++)
                {
                    MessageDate msg = new MessageDate();
                    byte[] head = new byte[MessageDate.MessageHeadSize];
                    // Single Read calls assume that each small frame arrives whole over loopback.
                    Assert.Equal(head.Length, stream.Read(head, 0, head.Length));
                    Assert.True(msg.byte2MessageHead(head));
                    Assert.Equal(order, msg.MessageOrder);
                    msg.MessageValue = new byte[msg.MessageSize];
                    Assert.Equal(msg.MessageSize, stream.Read(msg.MessageValue, 0, msg.MessageSize));
                    // The wire body must differ from the text, and one more EncryptMsg must
                    // restore it, because the same XOR key undoes itself.
                    Assert.NotEqual(texts[order], Encoding.UTF8.GetString(msg.MessageValue));
                    msg.EncryptMsg(msg);
                    Assert.Equal(texts[order], Encoding.UTF8.GetString(msg.MessageValue));
                }
                Thread.Sleep(100);
                // No data after the three frames confirms the oversized message never went out.
                Assert.False(stream.DataAvailable);
            });
        }

        [Fact]
        public void PreDecodeWaitsForWholeMessages()
        {
            OnALink((sock, server) =>
            {
                NetworkStream stream = server.GetStream();
                byte[] frame = Frame(1, "split message");
                // "split message" is 13 bytes, so the frame is 17. Two bytes are half a head;
                // adding 8 more gives the head plus 6 body bytes. Both must decode to null until
                // the last 7 bytes arrive.
                stream.Write(frame, 0, 2);
                Thread.Sleep(100);
                Assert.Null(sock.pre_Decode());
                stream.Write(frame, 2, 8);
                Thread.Sleep(100);
                Assert.Null(sock.pre_Decode());
                stream.Write(frame, 10, frame.Length - 10);
                Assert.Equal("split message", Encoding.UTF8.GetString(Decode(sock).MessageValue));

                // Both bodies are also 13 bytes, so the two frames fill exactly 34 bytes.
                byte[] two = new byte[frame.Length * 2];
                Frame(2, "first message").CopyTo(two, 0);
                Frame(3, "other message").CopyTo(two, frame.Length);
                stream.Write(two, 0, two.Length);
                Assert.Equal(2, Decode(sock).MessageOrder);
                // The second message is already buffered once the first decodes, so no wait is
                // needed.
                Assert.Equal(3, sock.pre_Decode().MessageOrder);
                Assert.Null(sock.pre_Decode());
            });
        }

        [Fact]
        public void CheckSockStateReportsAPeerCloseOnce()
        {
            OnALink((sock, server) =>
            {
                List<string> events = Record(sock);
                // On a live link this call must raise no event. After the server closes, polling
                // must give error and then close, and a further call must add nothing.
                sock.CheckSockState();
                server.Close();
                WaitFor(() => { sock.CheckSockState(); return events.Contains("close"); });
                sock.CheckSockState();
                Assert.Equal(new[] { "error", "close" }, events);
            });
        }

        [Fact]
        public void DisConnectOnALiveLinkEndsIt()
        {
            // After DisConnect, only close may be reported. The later send must not reach the
            // server, whose Read returns 0 at end of stream.
            AsAGame(nameof(DisConnectOnALiveLinkEndsIt), () => OnALink((sock, server) =>
            {
                List<string> events = Record(sock);
                sock.CheckSockState();
                sock.DisConnect();
                Assert.False(sock.Connected);
                Thread.Sleep(100);
                sock.CheckSockState();
                sock.CheckSockState();
                Assert.Equal(new[] { "close" }, events);
                sock.SendMessage(Message("after"));
                Assert.Equal(0, server.GetStream().Read(new byte[16], 0, 16));
            }));
        }

        // Starts the heartbeat on a live link; returns the number of HeartEvent ticks so far.
        static Func<int> StartHeart(clientSocket sock, int normal, int pay, int type, List<string> logs)
        {
            // Handlers are added before SetHeartTimeOver and OnHeart so that no log or tick is
            // missed. Ticks are counted with Interlocked because HeartEvent may fire off the test
            // thread.
            int ticks = 0;
            sock.DataArrivaled2 += (s, log) => { lock (logs) logs.Add(log); };
            sock.HeartEvent += () => Interlocked.Increment(ref ticks);
            sock.SetHeartTimeOver(normal, pay);
            sock.OnHeart(20);
            sock.GameHeart(type);
            return () => ticks;
        }

        [Fact]
        public void HeartbeatTimeoutDropsTheLink()
        {
            AsAGame(nameof(HeartbeatTimeoutDropsTheLink), () => OnALink((sock, server) =>
            {
                List<string> logs = new List<string>();
                // The server never sends, so with type 1 and a 200 ms limit the link must drop
                // with a "begin close socket" log. The tick count must then stay the same across
                // 100 ms.
                Func<int> ticks = StartHeart(sock, 200, 5000, 1, logs);
                WaitFor(() => !sock.Connected);
                Assert.False(sock.Connected);
                Assert.Contains(logs, log => log.StartsWith("begin close socket"));
                int seen = ticks();
                Assert.True(seen > 0);
                Thread.Sleep(100);
                Assert.Equal(seen, ticks());
            }));
        }

        [Fact]
        public void PayLimitKeepsTheLinkUntilExitAPP()
        {
            AsAGame(nameof(PayLimitKeepsTheLinkUntilExitAPP), () => OnALink((sock, server) =>
            {
                // With type 2 the link must outlive 400 ms, four times the 100 ms limit. After
                // ExitAPP the ticks must stop.
                Func<int> ticks = StartHeart(sock, 100, 5000, 2, new List<string>());
                Thread.Sleep(400);
                Assert.True(sock.Connected);
                sock.ExitAPP();
                Thread.Sleep(100);
                int seen = ticks();
                Thread.Sleep(100);
                Assert.Equal(seen, ticks());
            }));
        }

        [Fact]
        public void ConnectTimeoutReportsFalseOnce()
        {
            AsAGame(nameof(ConnectTimeoutReportsFalseOnce), () =>
            {
                // A backlog of 1 is filled by three pending connects, so the client's connect is
                // left hanging rather than refused. ConnectTimeOut is static and affects every
                // socket in the process, which the child process keeps away from other tests.
                TcpListener listener = Listen(1);
                List<TcpClient> queued = new List<TcpClient>();
                for (int i = 0; i < 3; i++)
                {
                    TcpClient waiting = new TcpClient();
                    waiting.BeginConnect(IPAddress.Loopback, Port(listener), null, null);
                    queued.Add(waiting);
                }
                clientSocket sock = new clientSocket("127.0.0.1", Port(listener), 0);
                List<string> events = Record(sock);
                clientSocket.ConnectTimeOut = 200;
                sock.SockAsyncConnect();
                WaitFor(() => events.Count > 0);
                listener.Stop();
                queued.ForEach(waiting => waiting.Close());
                // The long sleep after the listener stops gives any late completion time to add a
                // second event; the test requires a lone finish False with no error.
                Thread.Sleep(1500);
                Assert.Equal(new[] { "finish False" }, events);
            });
        }

        [Fact]
        public void CirularqueueWrapsAndRefusesWhatDoesNotFit()
        {
            cirularqueue queue = new cirularqueue(8);
            byte[] data = { 1, 2, 3, 4, 5, 6, 7, 8, 9 };
            byte[] got = new byte[8];
            // Trace with capacity 8: adding 1–6 and then taking 4 leaves 5, 6 at positions 4–5.
            Assert.Equal(0, queue.Add2Queue(data, 0, 6));
            Assert.True(queue.GetQueueDate(got, 4));
            // Adding 4–9 starts at tail 6: 4, 5 fill positions 6–7 and 6–9 wrap to 0–3, which
            // fills the queue, so the next byte is refused.
            Assert.Equal(0, queue.Add2Queue(data, 3, 6));
            Assert.NotEqual(0, queue.Add2Queue(data, 0, 1));
            Assert.Equal(8, queue.GetUseDateNum());
            // Reading 8 from head 4 gives 5, 6, 4, 5, 6, 7, 8, 9 across the wrap. GetQueueDate
            // then empties the queue, so peeking even one byte fails.
            Assert.True(queue.PreGetQueueDate(got, 8));
            Assert.True(queue.GetQueueDate(got, 8));
            Assert.Equal(new byte[] { 5, 6, 4, 5, 6, 7, 8, 9 }, got);
            Assert.False(queue.PreGetQueueDate(got, 1));
        }
    }
