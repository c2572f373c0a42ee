/*
 * Wraps a TCP client connection that sends framed, encrypted MessageDate packets and buffers
 * incoming bytes for the caller to decode. A connect, either blocking through SockConnect or
 * asynchronous through SockAsyncConnect with an optional timer thread, leads to AsyncRead, whose
 * read_callback keeps appending received bytes to the circular queue MessageBuff until the peer
 * closes or a read fails. The caller pulls complete messages out of that queue with pre_Decode and
 * sends with SendMessage, which relies on the stream and StateObj set up by a successful connect.
 * A separate thread started by OnHeart disconnects when GameHeart stops being called within the
 * configured timeout, and CheckSockState, when called, turns a lost connection into a single
 * SocketClose event.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;



    public class clientSocket:TcpClient
    {
        public string Address; 
        public int Port;
        public int Count;
        public StateObject StateObj = null;
        public NetworkStream NetStream = null;
        public int MyIndex = -1;
        /// <summary>
        /// Settles the asynchronous connect race: 0 while the attempt is open, set to 1 by
        /// whichever of CheckTime or AsyncConnect claims it first through Interlocked, so only one
        /// of them reports the result.
        /// </summary>
        public int finishState;
        public int totalBytesRead=0;
        public int totalBytesWrite =0;
        /// <summary>
        /// Connect timeout in milliseconds shared by every instance; zero or less leaves
        /// SockAsyncConnect without a timer thread.
        /// </summary>
        public static int ConnectTimeOut;
        private int DateArrivaCount = 0;
        /// <summary>
        /// Sequence number stamped on each outgoing message; reset to 0 at each connect attempt and
        /// wrapped by SendMessage so it stays in 0..29999.
        /// </summary>
        private UInt16 MsgSendOrder;
        /// <summary>
        /// Heartbeat timeouts are compared against differences of GameMath.GetCurrTime(1), so they
        /// must use its unit; 0 turns the timeout check off.
        /// </summary>
        private int GameNormalHeartTimeOver = 0;
        private int GamePayHeartTimeOver = 0;
        /// <summary>
        /// Time of the last recorded GameHeart; 0 means none is recorded and suppresses the timeout
        /// test in HartTimeOne.
        /// </summary>
        private long LastGameHeartTime = 0;
        /// <summary>
        /// Makes HartTimeOne use GamePayHeartTimeOver instead of GameNormalHeartTimeOver; set by
        /// GameHeart with type 2.
        /// </summary>
        private bool IsInPaying = false;
        public event DataArrivaledHandle DataArrivaled;
        public event ConnectedHandle ConnectFinish;
        public event DataArrivaledHandle2 DataArrivaled2;
        public event CloseHandle SocketClose;
        public event SocketErrorHandle SocketError;
        public event HeartMsgEvent   HeartEvent;
        private void onDataArr(clientSocket socket, MessageDate msg)
        {
            if (DataArrivaled != null)
            {
                DataArrivaled(socket, msg);
            }
        }
        private void onLog(clientSocket socket, string log)
        {
            if (DataArrivaled2 != null)
            {
                DataArrivaled2(socket, log);
            }
        }
        private void onClose(clientSocket socket)
        {
            if (SocketClose != null)
            {
                SocketClose(socket);
            }
        }

        private void onSocketError(clientSocket socket,string Error)
        {
            if (SocketError != null)
            {
                SocketError(socket,Error);
            }
        }
        /// <summary>
        /// Passes the current Connected value, so the same event reports both successful and failed
        /// connects.
        /// </summary>
        private void onConnected(clientSocket socket)
        {
            if (ConnectFinish != null)
            {
                ConnectFinish(socket, this.Connected);
            }
        }

        
       /// <summary>
       /// Filled by read_callback and drained by pre_Decode; with BUFFER_SIZE at its default 2048
       /// it is created with 2048 * 1024 = 2,097,152 bytes, using the BUFFER_SIZE value current
       /// when the instance is constructed.
       /// </summary>
       cirularqueue MessageBuff = new cirularqueue(StateObject.BUFFER_SIZE * 1024);



        public clientSocket(string address, int port, int Index):base()
        {
            Address = address;
            Port = port;
            MyIndex = Index;
            // SendTimeout is in milliseconds, so a blocking write in SendDate is bounded by 60 ms;
            // NoDelay turns off Nagle batching so each small message goes out at once. The
            // heartbeat fields start at 0, leaving the timeout off until SetHeartTimeOver.
            SendTimeout = 60;
            SendBufferSize = 1024 * 2;
            ReceiveBufferSize = 1024 * 5;
            NoDelay = true;

            GameNormalHeartTimeOver = 0;
            GamePayHeartTimeOver = 0;
            LastGameHeartTime = 0;
            IsInPaying = false;
        }
        //========================================
        public void SockConnect()
        {
            try
            {
                IPAddress IP = null;
                try
                {
                    // A literal IP connects directly; any other string makes Parse throw, leaving
                    // IP null so Connect resolves it as a host name.
                    IP = IPAddress.Parse(Address);
                }
                catch (Exception )
                {
               
                }
                MsgSendOrder = 0;
                if (IP != null)
                {
                    this.Connect(IP, Port);
                }
                else
                {
                    this.Connect(Address, Port);
                }
                

                // Reading starts only after a successful connect, and the NetStream and StateObj
                // set here are what SendMessage writes through.
                if (this.Connected)
                {
                    NetStream=GetStream();
                    AsyncRead(this);
                }

            }
            catch (SocketException SE)
            {
                // ConnectFinish is raised from this method only on failure, with Connected false;
                // exception types other than SocketException propagate to the caller.
                onSocketError(this, SE.Message);
                onConnected(this);
            }
 
        }
        private void CheckConnectTime(IAsyncResult Result)
        {
            ParameterizedThreadStart threadStart = new ParameterizedThreadStart(CheckTime);
            Thread thr = new Thread(threadStart);
            thr.Start(Result);
 
        }

        private void CheckTime(object obj)
        {
            IAsyncResult Result = (IAsyncResult)obj;
            clientSocket client = (clientSocket)Result.AsyncState;
                Thread.Sleep(ConnectTimeOut);
                // CompareExchange is last in the condition, so a socket that already connected
                // leaves finishState untouched; otherwise the swap from 0 to 1 decides whether the
                // timer or AsyncConnect reports. Example: with ConnectTimeOut 3000 and no answer
                // after 3 s, the timer wins, raises ConnectFinish with false and closes the
                // client.
                if (client != null && client.Connected==false  && Interlocked.CompareExchange(ref client.finishState, 1, 0) ==0 )
                {
                    onConnected(client);
                    client.Close();
                }
            Thread.CurrentThread.Abort();
        }
        //========================================
        public void SetHeartTimeOver(int NormalTimeOver,int PayTimeOver)
        {
            // Clearing LastGameHeartTime means the new timeouts only start counting from the next
            // GameHeart call.
            GameNormalHeartTimeOver = NormalTimeOver;
            GamePayHeartTimeOver = PayTimeOver;
            LastGameHeartTime = 0;
        }
        public void GameHeart(int type)
        {
            // A dropped connection zeroes both timeouts, so the branch below also clears the stamp
            // and the watchdog stays off until SetHeartTimeOver is called again.
            if (this.Client == null || !this.Connected)
            {
                GameNormalHeartTimeOver = 0;
                GamePayHeartTimeOver = 0;
                LastGameHeartTime = 0;
                IsInPaying = false;
            }

            // Type 2 switches the watchdog to the pay timeout and any other type returns it to the
            // normal one; the pay timeout only takes effect while a normal timeout is set, since
            // the else branch clears the stamp.
            if (GameNormalHeartTimeOver > 0)
            {
                if(type==2)
                {
                    IsInPaying = true; 
                }
                else
                {
                    IsInPaying = false;
                }
                LastGameHeartTime = GameMath.GetCurrTime(1);
            }
            else
            {
                LastGameHeartTime = 0;
                IsInPaying = false; 
            }


        }
        // Starts the heartbeat thread that disconnects on timeout;
        public void OnHeart(int keeptime)
        {
                ParameterizedThreadStart threadStart = new ParameterizedThreadStart(HartTimeOne);
                Thread thr = new Thread(threadStart);
                thr.Start(keeptime);
        }
        private  bool IsExitApp = false;
        public void ExitAPP()
        {
            IsExitApp = true;  
        }
        /// <summary>
        /// 在Heart的时间未到的情况下通讯，是不会超时断线的，所以需要在每次通讯时，将心跳时间重置，使Heart不中断;
        /// </summary>
        /// <param name="obj"></param>
        private void HartTimeOne(object obj)
        {
            // keeptime is the sleep between passes, in milliseconds.
            int keeptime =(int)obj;
            int spacetime=0;

            while(true)
            {
                  if(IsInPaying)
                  {
                       spacetime = GamePayHeartTimeOver;
                  }
                  else
                  {
                       spacetime = GameNormalHeartTimeOver;
                  }
                onLog(this, "on HartTimeOne: spacetime=" + spacetime+" LastGameHeartTime="+LastGameHeartTime);
                //==========================================
                if (spacetime>0)
                { 
                    long CurrT = GameMath.GetCurrTime(1);
                    // Example: spacetime 30, LastGameHeartTime 100 and CurrT 131 give 31 > 30 and
                    // disconnect, while CurrT 130 does not. A stamp of 0 skips the test, so no
                    // timeout fires before the first GameHeart.
                    if (LastGameHeartTime > 0 && (CurrT - LastGameHeartTime>spacetime) )
                    {
                        onLog(this, "begin close socket currtime=" + GameMath.GetCurrTime(1) + " LastGameHeartTime=" + LastGameHeartTime + "spacetime=" + spacetime + " cha=" + (GameMath.GetCurrTime(1) - LastGameHeartTime)); 
                        DisConnect();
                    }
                }

                //==============================
                if (this.IsExitApp || this.Client == null || !this.Connected)
                    {
                        // The exit test follows the timeout test, so a timeout disconnect ends the
                        // loop in the same pass without raising HeartEvent; ExitAPP takes effect
                        // within one keeptime sleep.
                        break;
                    }
                //============================
                if (HeartEvent != null)
                {
                    //总是调用响应函数，交由上层来判断;
                    onLog(this, "on run HeartMsgEvent");
                    HeartEvent();
                }
                Thread.Sleep(keeptime);
            }
         Thread.CurrentThread.Abort();
        }
        //========================================
        public IAsyncResult SockAsyncConnect( )
        {
            IAsyncResult Result=null;
            try
            {

                IPAddress IP = null;
                try
                {
                    IP = IPAddress.Parse(Address);
                }
                catch (Exception )
                {
                }
                MsgSendOrder = 0;
                if (IP != null)
                {
                    // The callback gets this instance as AsyncState, which both AsyncConnect and
                    // CheckTime cast back.
                    Result = this.BeginConnect(IP, Port, new AsyncCallback(AsyncConnect), this);
                }
                else
                {
                    Result = this.BeginConnect(Address, Port, new AsyncCallback(AsyncConnect), this);
                }


                if (ConnectTimeOut > 0)
                {
                    CheckConnectTime(Result);
                }
            }
            catch (SocketException SE)
            {
                onSocketError(this, SE.Message);
                onConnected(this);
            }
            // Result is null only if BeginConnect threw, in which case ConnectFinish was already
            // raised with false.
            return Result;
        }
        private void AsyncConnect(IAsyncResult ias)
        {
            clientSocket client = (clientSocket)ias.AsyncState;
            // CheckTime already gave up on this connect once it set finishState to 1, so a late
            // completion is only closed here instead of being reported a second time.
            // Claims the result before EndConnect so that a CheckTime still sleeping on the same
            // attempt finds finishState set and does nothing.
            if (Interlocked.Exchange(ref client.finishState, 1) == 1)
            {
                client.Close();
                return;
            }
            try
            {
                // EndConnect rethrows a failed connect, which the catch reports as SocketError
                // followed by ConnectFinish with Connected false.
                client.EndConnect(ias);
                //==================================
                if(client.Connected)
                { 
                    client.NetStream = client.GetStream();
                    client.AsyncRead(this);
                }
                onConnected(client);
            }
            catch(Exception ex)
            {
                onSocketError(this, ex.Message);
                onConnected(client);
            }
            
        }

        public void AsyncRead(clientSocket client)
        {
            try
            {
                // Each call replaces StateObj with a fresh StateObject, so its byte counters
                // restart at zero for each connection.
                StateObj = new StateObject();
                StateObject state = StateObj;
                state.workSocket =this;

                NetworkStream NetRead = GetStream();
                if (NetRead.CanRead)
                {
                    try
                    {
                        // The same buffer serves every read in the chain; read_callback copies
                        // each chunk into MessageBuff before issuing the next read.
                        NetRead.BeginRead(state.buffer, 0, StateObject.BUFFER_SIZE,
                         new AsyncCallback(read_callback), state);
                    }
                    catch (SocketException e)
                    {
                        onSocketError(this, e.Message + "  SocketErrorCode=" + e.SocketErrorCode + "   NativeErrorCode" + e.NativeErrorCode + "  ErrorCode" + e.ErrorCode);
                    }
                }
                else
                {
                    onSocketError(this, "stream.CanRead is false ");
                }
               
            }
            catch (SocketException e)
            {
                onSocketError(this, e.Message + "  SocketErrorCode=" + e.SocketErrorCode + "   NativeErrorCode" + e.NativeErrorCode + "  ErrorCode" + e.ErrorCode);
            }


        }



        private void read_callback(IAsyncResult ar)
        {
            StateObject state = (StateObject)ar.AsyncState;
            //================================
            
                if (state.workSocket == null || !state.workSocket.Connected)  
                {
                    // The read was ended by closing the stream, which also disposed it.
                    return;
                }
                else
                {
                    NetworkStream stream = GetStream() ;
                    try
                    {
                        int cntBytesRead = stream.EndRead(ar);
                        // EndRead returns 0 when the peer has closed its side, which is handled as
                        // a disconnect below.
                        if (cntBytesRead > 0)
                        {
                            state.totalBytesRead += cntBytesRead;
                            DateArrivaCount++;
                            // Bytes are queued without regard to message boundaries; pre_Decode
                            // finds the frames later.
                            MessageBuff.Add2Queue(state.buffer, 0, cntBytesRead);
                            stream.BeginRead(state.buffer, 0, StateObject.BUFFER_SIZE,
                            new AsyncCallback(read_callback), state);
                        }
                        else
                        {
                            onSocketError(this, "connect is disconnect read=" + cntBytesRead);
                            DisConnect();
                        }
                    }
                    catch (System.Net.Sockets.SocketException SE)
                    {
                        // After an exception no new read is issued and DisConnect is not called,
                        // so no more data reaches MessageBuff on this connection.
                        onSocketError(this, SE.Message + "  SocketErrorCode=" + SE.SocketErrorCode + "   NativeErrorCode" + SE.NativeErrorCode + "  ErrorCode" + SE.ErrorCode);
                    }
                    // NetworkStream reports a failed read, such as a reset by the peer, as IOException.
                    catch (System.IO.IOException IE)
                    {
                        onSocketError(this, IE.Message);
                    }
                }
                
        }
        /// <summary>
        /// 断开socket的连接/以及释放stateObj
        /// </summary>
        public void DisConnect()
        {
            // Clearing workSocket first makes the pending read_callback that closing the stream
            // completes take the branch that only ends the read and does not re-arm it.
            if (StateObj != null)
            {
                StateObj.workSocket = null;
                StateObj = null;
            }
            if (NetStream!=null)
            { 
                NetStream.Close(); 
                NetStream.Dispose();
                NetStream=null;
            }

            // After Close and Dispose the TcpClient cannot connect again, so reconnecting needs a
            // new clientSocket.
            Close();
            Dispose(true);
        }

        private int SendDate(byte[] date)
        {
            // Needs a connected instance, since StateObj and NetStream are only set once reading
            // has started; the write is synchronous and bounded by SendTimeout.
            StateObj.totalBytesWrite += date.Length;
            NetStream.Write(date, 0, date.Length);
            return 0;
        }

        public void SendMessage(MessageDate msg)
        {
            // Bodies over 1024 bytes are rejected before a sequence number is taken.
            if (msg.MessageSize > 1024)
            {
                onSocketError(this, " the messageSize is to big  [1024]");
                return;
            }
            msg.MessageOrder = MsgSendOrder;
            MsgSendOrder++;
            // Once order 29999 has been used the counter reaches 30000 and wraps to 0.
            if (MsgSendOrder == 30000)
            {
                MsgSendOrder=0; 
            }
            //================================
            msg.EncryptMsg(msg);
            //================================
            byte[] SendBuf = new byte[MessageDate.MessageHeadSize + msg.MessageSize];

            // The connection check comes after numbering and encryption, so a message dropped here
            // has still used up its order number.
            if (!this.Connected)
            {
                DisConnect();
                return;
            }

            // Frame layout: MessageHeadSize header bytes followed by MessageSize body bytes.
            msg.MessageHead2Byte(SendBuf);
            Array.Copy(msg.MessageValue, 0, SendBuf, MessageDate.MessageHeadSize, msg.MessageSize);
            SendDate(SendBuf);
        }

        public MessageDate pre_Decode()
        { 
            MessageDate msg = new MessageDate();

            byte[] data = new byte[MessageDate.MessageHeadSize];

            // The header is only peeked, so an incomplete message leaves the queue untouched and
            // can be retried after more data arrives. Example: with header size H and MessageSize
            // 100, a queue holding H + 60 bytes returns null; once H + 100 are queued the call
            // removes both parts and returns the message. Calling it until it returns null drains
            // every complete message.
            if (MessageBuff.PreGetQueueDate(data, MessageDate.MessageHeadSize) &&
                msg.byte2MessageHead(data) &&
                    (MessageBuff.GetUseDateNum() >= msg.MessageSize + MessageDate.MessageHeadSize)
                )

                {
                MessageBuff.GetQueueDate(data, MessageDate.MessageHeadSize);//删除head;
                //----------------------------
                msg.MessageValue = new byte[msg.MessageSize];
                MessageBuff.GetQueueDate(msg.MessageValue, msg.MessageSize);
                return msg; 
            }

            
            return null;
        }

        public void CheckSockState()
        {
            // bSockState holds the state seen on the previous call, so SocketClose fires once per
            // change from connected to disconnected, not on every call while down.
            if (bSockState)
            {
                if (this.Client == null || !this.Connected)
                {
                    // onClose runs before DisConnect so handlers see the instance before its
                    // stream is closed and it is disposed.
                    onClose(this);
                    DisConnect();

                }
            }


            if (this.Client != null)
            {
                bSockState = this.Connected;
            }
            else
            {
                bSockState = false;
            }

        }
        
        private bool bSockState = false; //当前socket状态 false 断开 true 连接;

        public delegate void CallBack_Socket_ConnectResult(clientSocket socket, bool isConnect);
        public delegate void CloseHandle(clientSocket socket);
        public delegate void ConnectedHandle(clientSocket socket, bool Connected);
        public delegate void DataArrivaledHandle(clientSocket socket, MessageDate msg);
        public delegate void DataArrivaledHandle2(clientSocket socket, string log);
        public delegate void HeartMsgEvent();
        public delegate void SocketErrorHandle(clientSocket socket, string Error);
        
    }

    public class StateObject
    {
        public clientSocket workSocket = null;
        /// <summary>
        /// Shared by all instances; it sizes each read buffer and, times 1024, each receive queue,
        /// taking the value current when each object is created.
        /// </summary>
        public static int BUFFER_SIZE = 1024*2;
        public byte[] buffer = new byte[BUFFER_SIZE];
        public int totalBytesRead;
        public int totalBytesWrite;
    }
