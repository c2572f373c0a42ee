using System;



    /// <summary>
    /// One message: a head that holds the body size and the order number, each a little-endian
    /// UInt16, followed by the body.
    /// </summary>
    public class MessageDate
    {
        public const int MessageHeadSize = 4;
        public int MessageSize;
        public UInt16 MessageOrder;
        public byte[] MessageValue;

        // Writes the head into the first MessageHeadSize bytes of buf.
        public void MessageHead2Byte(byte[] buf)
        {
            buf[0] = (byte)MessageSize;
            buf[1] = (byte)(MessageSize >> 8);
            buf[2] = (byte)MessageOrder;
            buf[3] = (byte)(MessageOrder >> 8);
        }

        // Reads the head back from data; false when data is too short to hold one.
        public bool byte2MessageHead(byte[] data)
        {
            if (data.Length < MessageHeadSize)
            {
                return false;
            }
            MessageSize = data[0] | (data[1] << 8);
            MessageOrder = (UInt16)(data[2] | (data[3] << 8));
            return true;
        }

        // Encrypts msg's body in place with a key made from msg.MessageOrder. The XOR undoes itself,
        // so the receiver decrypts with the same call.
        public void EncryptMsg(MessageDate msg)
        {
            for (int i = 0; i < msg.MessageSize; i++)
            {
                msg.MessageValue[i] ^= (byte)((msg.MessageOrder >> 8) ^ msg.MessageOrder ^ (i * 13 + 0x5A));
            }
        }
    }
