// Stand-in for a CL5000J scale: answers status, stores PLU records (static and dynamic memory
// frames) and messages, deletes PLUs and clears its memory in the protocol that ScaleCL5J writes
// and reads (text in code page 1251).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ScaleSimulator
{
    public class Cl5000jServer : ScaleServer
    {
        private const int pluStructureLength = 147;
        private const int staticMessageLength = 300;
        private const int dynamicPart1Length = 450;
        private const int messageLength = 400;

        public Cl5000jServer(int port, int weightGrams) : base(port, weightGrams, 1251) { }

        /// <summary>
        /// A request is two command letters, a UInt32, 0x2C, a UInt16 data length, ':', the data,
        /// ':', the 8-bit sum of the bytes from index 2 through that ':', and 0x0D.
        /// </summary>
        protected override void Serve(Stream stream)
        {
            var reader = new BinaryReader(stream);
            while (true)
            {
                var frame = new List<byte>(ReadExactly(reader, 7));
                if (frame[6] != 0x2C)
                    throw new InvalidDataException("CL5000J frame without 0x2C");
                frame.AddRange(ReadExactly(reader, 3));
                if (frame[9] != ':')
                    throw new InvalidDataException("CL5000J frame without ':'");
                byte[] head = frame.ToArray();
                string command = Encoding.ASCII.GetString(head, 0, 2);
                int length = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(7));
                // Both dynamic memory frames declare the length of the whole message, so their
                // text is read up to its terminating zero.
                byte[] data;
                if (command == "WL" && length > 6 && length != pluStructureLength + staticMessageLength)
                    data = ReadUpToZero(reader, pluStructureLength, length);
                else if (command == "Wl")
                    data = ReadUpToZero(reader, 4, length);
                else
                    data = ReadExactly(reader, length);
                frame.AddRange(data);
                byte[] tail = ReadExactly(reader, 3);
                frame.Add(tail[0]);
                if (tail[0] != ':' || tail[1] != Checksum(frame) || tail[2] != 0x0D)
                    throw new InvalidDataException("CL5000J bad frame end or checksum");
                Answer(stream, Execute(command, length, data));
            }
        }

        private byte[] Execute(string command, int length, byte[] data)
        {
            if (command == "RN" && length == 0)
                return Frame('W', 'N', Status());
            if (command == "WL" && length == 6)
            {
                uint dept = BinaryPrimitives.ReadUInt16LittleEndian(data);
                uint number = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(2));
                if (dept == 0 && number == 0)
                    Remove("memory", r => true, true);
                else
                    Remove("dept " + dept + ", plu " + number, r => r.Dept == dept && r.Number == number, false);
            }
            else if (command == "WL")
            {
                StoreRecord(Plu(data, length));
            }
            else if (command == "Wl")
            {
                uint key = BinaryPrimitives.ReadUInt32LittleEndian(data);
                PluRecord record = Record(key / 1000000, key % 1000000);
                string part2 = Text(data, 4, data.Length - 4);
                if (record == null || 4 + record.Message.Length + part2.Length + 1 != length)
                    throw new InvalidDataException("CL5000J second part without its first part");
                record.Message += part2;
                StoreRecord(record);
            }
            else if (command == "WM" && length == 4 + messageLength)
            {
                StoreMessage(BinaryPrimitives.ReadUInt32LittleEndian(data), Text(data, 4, messageLength));
            }
            else
            {
                throw new InvalidDataException("CL5000J unknown command " + command);
            }
            return Frame('G', command[1], new byte[4]);
        }

        private byte[] ReadUpToZero(BinaryReader reader, int fixedLength, int maxLength)
        {
            var data = new List<byte>(ReadExactly(reader, fixedLength));
            byte b;
            do
            {
                if (data.Count == maxLength)
                    throw new InvalidDataException("CL5000J text without its zero");
                b = reader.ReadByte();
                data.Add(b);
            } while (b != 0);
            return data.ToArray();
        }

        /// <summary>
        /// Flags (stable 1, weight decimal point 3), then tare, weight, price, total price and
        /// PLU as UInt32 and the department as UInt16: 30 bytes.
        /// </summary>
        private byte[] Status()
        {
            byte[] status = new byte[30];
            status[1] = 1;
            status[5] = 3;
            BinaryPrimitives.WriteUInt32LittleEndian(status.AsSpan(12), (uint)WeightGrams);
            return status;
        }

        /// <summary>
        /// The 147-byte structure as CreatePluDataCL5J writes it, then the message: a 300-byte
        /// field in static memory, else the first part up to its zero, whole when the declared
        /// length holds no more, else 450 characters with the rest to follow in a 'Wl' frame.
        /// </summary>
        private PluRecord Plu(byte[] data, int length)
        {
            var record = new PluRecord
            {
                Dept = BinaryPrimitives.ReadUInt16LittleEndian(data),
                Number = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(2)),
                Type = data[6],
                Name1 = Text(data, 7, 40),
                Name2 = Text(data, 47, 40),
                GroupCode = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(92)),
                ItemCode = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(105)),
                Price = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(113)),
                Tare = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(121)),
                ShelfLife = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(135)),
                MessageNumber = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(140)),
                Message = Text(data, pluStructureLength, data.Length - pluStructureLength)
            };
            if (length != pluStructureLength + staticMessageLength && record.Message.Length + 1 != length - pluStructureLength
                && record.Message.Length != dynamicPart1Length)
                throw new InvalidDataException("CL5000J message shorter than its declared length");
            return record;
        }

        private static byte[] Frame(char first, char second, byte[] data)
        {
            var frame = new List<byte> { (byte)first, (byte)second, 0, 0, 0, 0, 0x2C, (byte)data.Length, (byte)(data.Length >> 8), (byte)':' };
            frame.AddRange(data);
            frame.Add((byte)':');
            frame.Add(Checksum(frame));
            frame.Add(0x0D);
            return frame.ToArray();
        }

        /// <summary>
        /// The 8-bit sum of the bytes from index 2 through the closing ':'.
        /// </summary>
        private static byte Checksum(List<byte> frame)
        {
            byte checksum = 0;
            for (int i = 2; i < frame.Count; i++)
                checksum += frame[i];
            return checksum;
        }
    }
}
