// Stand-in for a CL5000 scale: answers status, stores PLU records and messages and clears
// departments in the protocol that ScaleCL5 writes and reads (text in code page 1251).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ScaleSimulator
{
    public class Cl5000Server : ScaleServer
    {
        private const int maxHeaderLength = 64;

        public Cl5000Server(int port, int weightGrams) : base(port, weightGrams, 1251) { }

        /// <summary>
        /// A request is a line ended by 0x0A, or a header up to ':' ending in L&lt;hex length&gt;,
        /// followed by that many data bytes and their XOR.
        /// </summary>
        protected override void Serve(Stream stream)
        {
            var reader = new BinaryReader(stream);
            while (true)
            {
                var header = new StringBuilder();
                byte b = reader.ReadByte();
                while (b != 0x0A && b != ':')
                {
                    if (header.Length == maxHeaderLength)
                        throw new InvalidDataException("CL5000 header too long");
                    header.Append((char)b);
                    b = reader.ReadByte();
                }
                Answer(stream, b == 0x0A ? Command(header.ToString()) : Write(reader, header.ToString()));
            }
        }

        private byte[] Command(string line)
        {
            if (line == "I60A60")
                return Status();
            if (line.StartsWith("C04F12,"))
            {
                uint dept = Number(line.Substring(7), NumberStyles.None);
                Remove("dept " + dept, r => r.Dept == dept, false);
                return encoding.GetBytes(line + ":OK\n");
            }
            throw new InvalidDataException("CL5000 unknown command " + line);
        }

        /// <summary>
        /// Fields W (weight), S (stable), T (tare, with its extra byte) and w (decimals), each a
        /// code, a format byte, decimal digits and '.'.
        /// </summary>
        private byte[] Status()
        {
            byte[] data = encoding.GetBytes(string.Format("W0{0}.S01.T000.w03.", WeightGrams));
            var answer = new List<byte>(encoding.GetBytes(string.Format("I60:L{0:X2},", data.Length)));
            answer.AddRange(data);
            answer.Add(Bbc(data));
            return answer.ToArray();
        }

        private byte[] Write(BinaryReader reader, string header)
        {
            int l = header.LastIndexOf('L');
            if (l < 0)
                throw new InvalidDataException("CL5000 header without length " + header);
            byte[] data = ReadExactly(reader, (int)Number(header.Substring(l + 1), NumberStyles.AllowHexSpecifier));
            byte checksum = reader.ReadByte();
            string reply = header.Substring(0, l) + ":";
            if (Bbc(data) != checksum)
                return encoding.GetBytes(reply + "E checksum\n");
            if (header.StartsWith("W02A"))
                StoreRecord(Plu(data));
            else if (header.StartsWith("W30F01,"))
                StoreMessage(Number(header.Substring(7, l - 7), NumberStyles.AllowHexSpecifier), Message(data));
            else
                throw new InvalidDataException("CL5000 unknown command " + header);
            return encoding.GetBytes(reply + "OK\n");
        }

        /// <summary>
        /// Fields F=&lt;nn&gt;.&lt;type&gt;,&lt;len&gt;: and their value: text for type 'S', else a
        /// little-endian number of 1, 2 or 4 bytes.
        /// </summary>
        private PluRecord Plu(byte[] data)
        {
            var numbers = new Dictionary<uint, uint>();
            var texts = new Dictionary<uint, string>();
            int pos = 0;
            while (pos < data.Length)
            {
                string head = Encoding.ASCII.GetString(data, pos, Math.Min(13, data.Length - pos));
                if (head.Length != 13 || !head.StartsWith("F=") || head[4] != '.' || head[7] != ',' || head[12] != ':')
                    throw new InvalidDataException("CL5000 bad field at " + pos);
                uint field = Number(head.Substring(2, 2), NumberStyles.AllowHexSpecifier);
                uint type = Number(head.Substring(5, 2), NumberStyles.AllowHexSpecifier);
                int length = (int)Number(head.Substring(8, 4), NumberStyles.AllowHexSpecifier);
                pos += 13;
                if (pos + length > data.Length || (type != 'S' && length != 1 && length != 2 && length != 4))
                    throw new InvalidDataException("CL5000 bad length of field " + field);
                if (type == 'S')
                {
                    texts[field] = encoding.GetString(data, pos, length);
                }
                else
                {
                    uint value = 0;
                    for (int i = length - 1; i >= 0; i--)
                        value = (value << 8) | data[pos + i];
                    numbers[field] = value;
                }
                pos += length;
            }
            return new PluRecord
            {
                Dept = Field(numbers, 1),
                Number = Field(numbers, 2),
                Type = Field(numbers, 4),
                Name1 = Field(texts, 10),
                Name2 = Field(texts, 30),
                GroupCode = Field(numbers, 9),
                ItemCode = Field(numbers, 11),
                Price = Field(numbers, 6),
                Tare = Field(numbers, 13),
                ShelfLife = Field(numbers, 16),
                MessageNumber = Field(numbers, 25),
                Message = Field(texts, 99)
            };
        }

        /// <summary>
        /// D=&lt;length in two hex digits&gt;.&lt;text&gt;
        /// </summary>
        private string Message(byte[] data)
        {
            string text = encoding.GetString(data);
            if (!text.StartsWith("D=") || text.Length < 5 || text[4] != '.' || Number(text.Substring(2, 2), NumberStyles.AllowHexSpecifier) != text.Length - 5)
                throw new InvalidDataException("CL5000 bad message");
            return text.Substring(5);
        }

        private static T Field<T>(Dictionary<uint, T> fields, uint field)
        {
            if (!fields.TryGetValue(field, out T value))
                throw new InvalidDataException("CL5000 record without field " + field);
            return value;
        }

        private static uint Number(string text, NumberStyles style)
        {
            if (!uint.TryParse(text, style, CultureInfo.InvariantCulture, out uint value))
                throw new InvalidDataException("CL5000 bad number " + text);
            return value;
        }

        private static byte Bbc(byte[] data)
        {
            byte bbc = 0;
            foreach (byte b in data)
                bbc ^= b;
            return bbc;
        }
    }
}
