// Stand-in for the scale: the part every model shares. It listens on 127.0.0.1, serves one
// connection after another, keeps the PLU records and messages it is sent in memory and prints
// a line for each one stored and each clear.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ScaleSimulator
{
    /// <summary>
    /// One PLU record as the scale stores it.
    /// </summary>
    public class PluRecord
    {
        public uint Dept;
        public uint Number;
        public uint Type;
        public string Name1 = "";
        public string Name2 = "";
        public uint GroupCode;
        public uint ItemCode;
        public uint Price;
        public uint Tare;
        public uint ShelfLife;
        public uint MessageNumber;
        /// <summary>
        /// The direct message held inside the record.
        /// </summary>
        public string Message = "";

        public override string ToString()
        {
            return string.Format("record dept {0}, plu {1}, type {2}, name \"{3}\" / \"{4}\", code {5}, price {6}, message {7}, text \"{8}\"",
                Dept, Number, Type, Name1, Name2, ItemCode, Price, MessageNumber, Message);
        }
    }

    public abstract class ScaleServer
    {
        private readonly TcpListener listener;
        private readonly object sync = new object();
        private readonly Dictionary<(uint, uint), PluRecord> records = new Dictionary<(uint, uint), PluRecord>();
        private readonly Dictionary<uint, string> messages = new Dictionary<uint, string>();
        private volatile bool connected;
        protected readonly Encoding encoding;

        protected ScaleServer(int port, int weightGrams, int codePage)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            encoding = Encoding.GetEncoding(codePage);
            WeightGrams = weightGrams;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>
        /// The weight reported by status requests, in grams; stable, tare zero.
        /// </summary>
        public int WeightGrams { get; set; }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// True while a client connection is being served.
        /// </summary>
        public bool Connected
        {
            get { return connected; }
        }

        public List<PluRecord> Records
        {
            get { lock (sync) return records.Values.OrderBy(r => r.Dept).ThenBy(r => r.Number).ToList(); }
        }

        public Dictionary<uint, string> Messages
        {
            get { lock (sync) return new Dictionary<uint, string>(messages); }
        }

        public PluRecord Record(uint dept, uint number)
        {
            lock (sync) return records.TryGetValue((dept, number), out var record) ? record : null;
        }

        public void Start()
        {
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                using (client)
                {
                    client.NoDelay = true;
                    connected = true;
                    try
                    {
                        Serve(client.GetStream());
                    }
                    catch (IOException)
                    {
                        // The client closed the connection.
                    }
                    catch (InvalidDataException)
                    {
                        // A frame did not parse.
                    }
                    connected = false;
                }
            }
        }

        /// <summary>
        /// Answers requests until the stream ends. Throws InvalidDataException on a frame that
        /// does not parse, which closes the connection.
        /// </summary>
        protected abstract void Serve(Stream stream);

        /// <summary>
        /// Writes the whole answer in one piece.
        /// </summary>
        protected static void Answer(Stream stream, byte[] answer)
        {
            stream.Write(answer, 0, answer.Length);
        }

        protected static byte[] ReadExactly(BinaryReader reader, int count)
        {
            byte[] bytes = reader.ReadBytes(count);
            if (bytes.Length != count)
                throw new EndOfStreamException();
            return bytes;
        }

        /// <summary>
        /// Text of a zero-padded field, up to its first zero.
        /// </summary>
        protected string Text(byte[] bytes, int start, int length)
        {
            int end = Array.IndexOf(bytes, (byte)0, start, length);
            return encoding.GetString(bytes, start, (end < 0 ? start + length : end) - start);
        }

        protected void StoreRecord(PluRecord record)
        {
            lock (sync) records[(record.Dept, record.Number)] = record;
            Console.WriteLine(record);
        }

        protected void StoreMessage(uint number, string text)
        {
            lock (sync) messages[number] = text;
            Console.WriteLine("message {0}, text \"{1}\"", number, text);
        }

        /// <summary>
        /// Removes the matching records with the messages they link to; all messages when
        /// allMessages is set.
        /// </summary>
        protected void Remove(string what, Func<PluRecord, bool> match, bool allMessages)
        {
            int count;
            lock (sync)
            {
                var removed = records.Values.Where(match).ToList();
                foreach (var record in removed)
                {
                    records.Remove((record.Dept, record.Number));
                    messages.Remove(record.MessageNumber);
                }
                if (allMessages)
                    messages.Clear();
                count = removed.Count;
            }
            if (count > 0 || allMessages)
                Console.WriteLine("clear {0}: {1} records removed", what, count);
        }
    }
}
