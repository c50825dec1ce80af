// Stand-in for an LP-1.6 scale: answers status, stores PLU records and messages and deletes PLUs
// in the protocol that ScaleLP16 writes and reads (text in code page 866).
using System;
using System.Buffers.Binary;
using System.IO;

namespace ScaleSimulator
{
    public class Lp16Server : ScaleServer
    {
        private const int textLength = 40;
        private const int messageLength = 400;

        public Lp16Server(int port, int weightGrams) : base(port, weightGrams, 866) { }

        /// <summary>
        /// Each command opens with the address byte 0x01, answered with 0x01 and one more byte;
        /// then comes the command byte with its fixed-length frame, answered with 0xAA.
        /// </summary>
        protected override void Serve(Stream stream)
        {
            var reader = new BinaryReader(stream);
            byte[] done = new byte[] { 0xAA };
            while (true)
            {
                if (reader.ReadByte() != 0x01)
                    throw new InvalidDataException("LP-1.6 command without address 0x01");
                Answer(stream, new byte[] { 0x01, 0x00 });
                byte command = reader.ReadByte();
                if (command == 0x89)
                {
                    Answer(stream, Status());
                    continue;
                }
                if (command == 0x82)
                {
                    StoreRecord(Plu(ReadExactly(reader, 4 + 6 + 2 * textLength + 4 + 2 + 4 + 2 + 2 + 1 + textLength)));
                }
                else if (command == 0x84)
                {
                    byte[] data = ReadExactly(reader, 2 + messageLength);
                    StoreMessage(BinaryPrimitives.ReadUInt16LittleEndian(data), encoding.GetString(data, 2, messageLength).TrimEnd(' '));
                }
                else if (command == 0x8D)
                {
                    uint number = reader.ReadUInt32();
                    Remove("plu " + number, r => r.Number == number, false);
                }
                else
                {
                    throw new InvalidDataException("LP-1.6 unknown command " + command);
                }
                Answer(stream, done);
            }
        }

        /// <summary>
        /// 0xAA, then the status byte (0x40 stable, 0x80 negative), UInt16 weight in grams,
        /// UInt32 tare, unit price and PLU.
        /// </summary>
        private byte[] Status()
        {
            byte[] status = new byte[16];
            status[0] = 0xAA;
            status[1] = (byte)(WeightGrams < 0 ? 0xC0 : 0x40);
            BinaryPrimitives.WriteUInt16LittleEndian(status.AsSpan(2), (ushort)Math.Abs(WeightGrams));
            return status;
        }

        /// <summary>
        /// The record as CreatePluDataLP16 writes it after the command byte.
        /// </summary>
        private PluRecord Plu(byte[] data)
        {
            uint itemCode = 0;
            for (int i = 4; i < 10; i++)
            {
                if (data[i] > 9)
                    throw new InvalidDataException("LP-1.6 item code digit " + data[i]);
                itemCode = itemCode * 10 + data[i];
            }
            return new PluRecord
            {
                Dept = 1,
                Number = BinaryPrimitives.ReadUInt32LittleEndian(data),
                ItemCode = itemCode,
                Name1 = Text(data, 10, textLength),
                Name2 = Text(data, 10 + textLength, textLength),
                Price = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(10 + 2 * textLength)),
                ShelfLife = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(14 + 2 * textLength)),
                Tare = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(16 + 2 * textLength)),
                GroupCode = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(20 + 2 * textLength)),
                MessageNumber = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(22 + 2 * textLength))
            };
        }
    }
}
