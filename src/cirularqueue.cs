using System;



    /// <summary>
    /// Circular byte queue of fixed capacity. The socket's read thread adds to it while pre_Decode
    /// takes from it on the caller's thread, so every member locks.
    /// </summary>
    public class cirularqueue
    {
        private byte[] QueueBuff;
        private int HeadPos = 0;
        private int UseDateNum = 0;

        public cirularqueue(int size)
        {
            QueueBuff = new byte[size];
        }

        // Appends count bytes of src from offset. Returns 0 when they fit, and -1 when they don't,
        // in which case nothing is added.
        public int Add2Queue(byte[] src, int offset, int count)
        {
            lock (this)
            {
                if (count > QueueBuff.Length - UseDateNum)
                {
                    return -1;
                }
                int tail = (HeadPos + UseDateNum) % QueueBuff.Length;
                int first = Math.Min(count, QueueBuff.Length - tail);
                Array.Copy(src, offset, QueueBuff, tail, first);
                Array.Copy(src, offset + first, QueueBuff, 0, count - first);
                UseDateNum += count;
                return 0;
            }
        }

        // Copies the first len bytes into dst without removing them; false when fewer are held.
        public bool PreGetQueueDate(byte[] dst, int len)
        {
            lock (this)
            {
                if (len > UseDateNum)
                {
                    return false;
                }
                int first = Math.Min(len, QueueBuff.Length - HeadPos);
                Array.Copy(QueueBuff, HeadPos, dst, 0, first);
                Array.Copy(QueueBuff, 0, dst, first, len - first);
                return true;
            }
        }

        // Copies the first len bytes into dst and removes them; false when fewer are held.
        public bool GetQueueDate(byte[] dst, int len)
        {
            lock (this)
            {
                if (!PreGetQueueDate(dst, len))
                {
                    return false;
                }
                HeadPos = (HeadPos + len) % QueueBuff.Length;
                UseDateNum -= len;
                return true;
            }
        }

        public int GetUseDateNum()
        {
            lock (this)
            {
                return UseDateNum;
            }
        }
    }
