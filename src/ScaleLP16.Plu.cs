using System;
using System.Text;
using System.IO;

namespace ZenreTix
{
    partial class ScaleLP16
    {
        private const int textFieldLength = 40;

        /// <summary>
        /// Builds the write-PLU frame, 146 bytes, little-endian: command 0x82, UInt32 PLU number,
        /// the item code as 6 bytes of one decimal digit each (most significant first, the lowest
        /// six digits), names[0] and names[1] as 40-byte fields, UInt32 price, UInt16 shelf life
        /// in days, UInt32 tare, UInt16 group code, UInt16 message number, one byte logo number
        /// and logoStr as a third 40-byte field. Each text field is cut to 40 characters in code
        /// page 866 and zero-padded.
        /// </summary>
        private byte[] CreatePluDataLP16(UInt32 number, UInt32 price, UInt32 item, UInt32 msgN, UInt32 life, UInt32 tare,
            UInt32 groupCode, string[] names, UInt32 logo, string logoStr)
        {
            using (var ms = new MemoryStream(146))
            {
                BinaryWriter binaryWriter = new BinaryWriter(ms);
                binaryWriter.Write((byte)0x82); //comand
                binaryWriter.Write(number);
                // 123456 is sent as 1,2,3,4,5,6; higher digits are dropped.
                for (UInt32 divider = 100000; divider > 0; divider /= 10)
                    binaryWriter.Write((byte)((item / divider) % 10));
                WriteTextLP16(binaryWriter, names[0]);
                WriteTextLP16(binaryWriter, names[1]);
                binaryWriter.Write(price);
                binaryWriter.Write((UInt16)life);
                binaryWriter.Write(tare);
                binaryWriter.Write((UInt16)groupCode);
                // The message number is cut to 16 bits, as in CreateMsgDataLP16.
                binaryWriter.Write((UInt16)msgN);
                binaryWriter.Write((byte)logo);
                WriteTextLP16(binaryWriter, logoStr);
                binaryWriter.Flush();
                return ms.ToArray();
            }
        }

        private void WriteTextLP16(BinaryWriter binaryWriter, string text)
        {
            if (text.Length > textFieldLength)
                text = text.Substring(0, textFieldLength);
            Byte[] nameb = Encoding.GetEncoding(866).GetBytes(text);
            binaryWriter.Write(nameb);
            for (int i = 0; i < textFieldLength - nameb.Length; i++)
                binaryWriter.Write((byte)0x00);
        }
    }
}
