/*
 * Drives a scale over a Stream using a request/acknowledge exchange. Each operation writes an
 * opening 0x01 and requires 0x01 echoed back. It then reads one more byte, writes a little-endian
 * command frame built with BinaryWriter, and needs a final reply byte of 0xAA. The public methods
 * build frames for PLU records, messages, date and time, shop names, speed keys and settings, and
 * two queries parse a fixed-layout reply from the same stream. Every method shares the stream
 * property, which must be set first. Failures become ScaleLP16Exception through CreateException,
 * and some callers wrap the exchange in sleep-and-retry loops.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;

namespace ZenreTix
{
    partial class ScaleLP16 : SenderScaleData
    {

        /// <summary>
        /// Shared transport for every exchange; it must be assigned before any call. Replies are
        /// read by position, so two exchanges must not run on it at the same time or their bytes
        /// would mix.
        /// </summary>
        public Stream stream
        {
            get;
            set;
        }
        /// <summary>
        /// Highest PLU number ClearPluAndMsg walks; clearing runs one full exchange per number from
        /// 1 up to this value, so 4000 exchanges in a row.
        /// </summary>
        const uint pluMaxNumber = 4000;
        /// <summary>
        /// Retry budget: ClearPluAndMsg allows this many retries (five attempts per PLU), while
        /// SendPLU and SendMSG use half of it, two retries and three attempts in total.
        /// </summary>
        private const uint retry = 4;
        /// <summary>
        /// Pause in milliseconds between failed attempts, passed to Thread.Sleep.
        /// </summary>
        private const uint retrySleep = 300;

        /// <summary>
        /// Forwards number, price, item code, message number, life, tare, group code, both names,
        /// logo number and logo string to SendPLULP16, retrying the exchange if it throws.
        /// </summary>
        public void SendPLU(uint pluDept, uint pluNumber, uint pluType, string pluName1, string pluName2,
                 string pluStrLogo, uint pluGroupCode, uint pluItemCode, uint pluFixedPrice, uint pluPrice,
                 uint pluWeightTare, uint pluDatePack, uint pluTimePack, uint pluDateLife, uint pluTimeLife,
                 uint pluNumberMsg, string pluTextMessage, uint pluNumberLabel, uint pluNumberBarcode,
                    uint pluDateCreate, uint pluTextNumber, uint pluSYmbol, uint pluExtPCS, uint pluExtOrigin,
                    uint pluExtBar2, uint pluExtFixedWeight, uint pluLP16logoNumber)
        {
            // Counts failed attempts; with retry 4 the test count <= 2 lets the first two failures
            // sleep and loop, and the third rethrows, so a silent scale costs about 600 ms of
            // sleeping before the error escapes.
            int count = 0;
            while (true)
            {
                try
                {
                    // Each attempt restarts the whole exchange from the 0x01 opening byte; a
                    // partly finished earlier attempt is not resumed.
                    SendPLULP16(pluNumber, pluPrice, pluItemCode, pluNumberMsg, pluDateLife, pluWeightTare, pluGroupCode, pluName1, pluName2, pluLP16logoNumber, pluStrLogo);
                    break;
                }
                catch (Exception e)
                {
                    count++;
                    if (count <= retry/2)
                    {
                        Thread.Sleep((int)retrySleep);
                        continue;
                    }
                    throw e;
                }
            }

        }

        /// <summary>
        /// Passes pluNumberMsg and pluTextMessage to SendMSGLP16 inside the same three-attempt
        /// retry loop as SendPLU.
        /// </summary>
        public void SendMSG(uint pluDept, uint pluNumber, uint pluType, string pluName1, string pluName2,
            string pluStrLogo, uint pluGroupCode, uint pluItemCode, uint pluFixedPrice, uint pluPrice,
            uint pluWeightTare, uint pluDatePack, uint pluTimePack, uint pluDateLife, uint pluTimeLife,
            uint pluNumberMsg, string pluTextMessage, uint pluNumberLabel, uint pluNumberBarcode,
            uint pluDateCreate, uint pluTextNumber, uint pluSYmbol, uint pluExtPCS, uint pluExtOrigin,
            uint pluExtBar2, uint pluExtFixedWeight, uint pluLP16logoNumber)
        {
            int count = 0;
            while (true)
            {
                try
                {
                    SendMSGLP16(pluNumberMsg, pluTextMessage);
                    break;
                }
                catch (Exception e)
                {
                    count++;
                    if (count <= retry/2)
                    {
                        Thread.Sleep((int)retrySleep);
                        continue;
                    }
                    throw e;
                }
            }
        }

        /// <summary>
        /// Raised for protocol failures: a missing 0x01 echo, fewer than two reply bytes, or a
        /// final reply byte other than 0xAA. The retry loops catch any Exception, so stream I/O
        /// errors are retried too.
        /// </summary>
        public class ScaleLP16Exception : Exception
        {
            public ScaleLP16Exception(string error)
                : base(error)
            { }
            public ScaleLP16Exception(string error, Exception inner)
                : base(error, inner)
            { }
        }
        /// <summary>
        /// Only builds the exception; every caller throws the result itself. The model and step
        /// text are appended after a fixed prefix, so CreateException("LP16", "x") ends in "Model
        /// LP16, error: x".
        /// </summary>
        public ScaleLP16Exception CreateException(string model, string error)
        {
            return new ScaleLP16Exception("PribeVan_DLL_printScale error. Model " + model + ", error: " + error);
        }

        /// <summary>
        /// Clears PLUs 1 through pluMaxNumber in ascending order, each with up to five attempts 300
        /// ms apart. If one number still fails, the exception leaves the loop: later numbers are
        /// not cleared, and earlier ones stay cleared.
        /// </summary>
        public void ClearPluAndMsg()
        {
            for (uint i = 1; i <= pluMaxNumber; i++)
            {
                int count = 0;
                while (true)
                {
                    try {
                        ClearPluLP16(i);
                        break;
                    }
                    catch (Exception e)
                    {
                        count++;
                        if (count <=  retry)
                        {
                            Thread.Sleep((int)retrySleep);
                            continue;
                        }
                        throw e;
                    }
                }
            }
        }
        /// <summary>
        /// One delete exchange: opening 0x01 with its echo, one byte read into crb[0], a five-byte
        /// frame, then one byte into crb[1] that must be 0xAA.
        /// </summary>
        private void ClearPluLP16(UInt32 number)
        {
            // ReadByte returns -1 at end of stream, which also fails the echo check and raises the
            // exception.
            stream.WriteByte((byte)0x01);
            int result = stream.ReadByte();
            if (result != 0x01)
                throw CreateException("LP16", "Send adr ok, recv != 1");
            byte[] crb = new Byte[2];
            // This byte is read before the frame goes out and its value is never checked; only its
            // arrival counts toward the two bytes required.
            int CountRead = stream.Read(crb, 0, 1);
            using (var ms = new MemoryStream(8))
            {

                BinaryWriter binaryWriter = new BinaryWriter(ms);
                binaryWriter.Write((byte)0x8D);
                // BinaryWriter writes the uint as four little-endian bytes, so number 5 yields the
                // frame 8D 05 00 00 00.
                binaryWriter.Write(number);
                binaryWriter.Flush();
                byte[] bytes = ms.ToArray();
                stream.Write(bytes, 0, bytes.Length);
            }
            // Each Read asks for one byte and returns 0 when none comes at end of stream, so
            // CountRead reaches 2 only if both single-byte reads delivered.
            CountRead += stream.Read(crb, 1, 1);
            if (CountRead != 2)
                throw CreateException("LP16", "Send adr ok, del plu ok, recv < 2 bytes. " + CountRead);
            if (crb[1] != 0xAA)
                throw CreateException("LP16", "Send adr ok, del plu ok, recv 2 bytes ok, recv result not 0xAA. " + crb[1] + "  number:" + number);
        }
        /// <summary>
        /// Same handshake as ClearPluLP16, with the frame taken from CreatePluDataLP16; the two
        /// names are passed to it as a two-element array.
        /// </summary>
        private void SendPLULP16(UInt32 number, UInt32 price, UInt32 item, UInt32 msgN, UInt32 life, UInt32 tare,
            UInt32 groupCode, string name1, string name2, UInt32 logo, string logoStr)
        {
            stream.WriteByte((byte)0x01);
            int result = stream.ReadByte();

            if (result != 0x01)
                throw CreateException("LP16", "Send adr ok, recv != 1");
            byte[] pludata = CreatePluDataLP16(number, price, item, msgN, life, tare, groupCode, new string[] { name1, name2 }, logo, logoStr);
            byte[] cr = new byte[2];
            int CountRead = 0;
            // Any exception while reading or writing here is swallowed, so the failure surfaces as
            // the CountRead check below with the bytes received so far; SendPLU then catches that
            // and retries.
            try
            {
                CountRead += stream.Read(cr, 0, 1);
                stream.Write(pludata, 0, pludata.Length);
                CountRead += stream.Read(cr, 1, 1);
            }
            catch (Exception)
            {
            }
            if (CountRead != 2)
            {
                // Both reply bytes are reported; a byte never received stays 0 from the array's
                // initial value.
                throw CreateException("LP16", "Send adr ok, send pludata ok, recv < 2 bytes. " + CountRead + "  cr[0] = " + cr[0] + "cr[1] = " + cr[1]);
            }
            if (cr[1] != 0xAA)
            {
                throw CreateException("LP16", "Send adr ok, send pludata ok, recv 2 bytes ok, recv result not 0xAA. cr[0] = " + cr[0] + "cr[1] = " + cr[1]);
            }
        }

        /// <summary>
        /// Same exchange as SendPLULP16 with the frame from CreateMsgDataLP16, but without the
        /// swallowing try block, so stream errors propagate directly to SendMSG's retry loop.
        /// </summary>
        private void SendMSGLP16(UInt32 number, string text)
        {
            stream.WriteByte((byte)0x01);
            int result = stream.ReadByte();
            if (result != 0x01)
                throw CreateException("LP16", "Send adr ok, recv != 1");
            byte[] cr = new byte[2];
            byte[] pludata = CreateMsgDataLP16(number, text);
            int CountRead = stream.Read(cr, 0, 1);
            stream.Write(pludata, 0, pludata.Length);
            CountRead += stream.Read(cr, 1, 1);
            if (CountRead != 2)
            {
                throw CreateException("LP16", "Send adr ok, send msgdata ok, recv < 2 bytes. " + CountRead);
            }
            if (cr[1] != 0xAA)
            {
                throw CreateException("LP16", "Send adr ok, send ,msgdata ok, recv 2 bytes ok, recv result not 0xAA. cr[0] = " + cr[0] + "cr[1] = " + cr[1]);
            }
        }
        /// <summary>
        /// Builds a fixed 403-byte frame: command 0x84, the message number as two little-endian
        /// bytes, then exactly 400 text bytes. Only the low 16 bits of the number are kept, so
        /// 65537 becomes 1.
        /// </summary>
        private byte[] CreateMsgDataLP16(UInt32 number, string msgText)
        {
            using (var ms = new MemoryStream(100))
            {
                BinaryWriter binaryWriter = new BinaryWriter(ms);
                binaryWriter.Write((byte)0x84); //comand
                binaryWriter.Write((UInt16)number);
                // Pads with spaces or cuts to exactly 400 chars so the fixed-length write below
                // gets 400 bytes, since code page 866 encodes each char as one byte. Empty text
                // becomes 400 spaces, and a null text throws here.
                if (msgText.Length < 400)
                    msgText = msgText + new string(' ', 400 - msgText.Length);
                if (msgText.Length > 400)
                    msgText = msgText.Substring(0, 400);

                byte[] nameb = Encoding.GetEncoding(866).GetBytes(msgText);
                // Writes exactly 400 bytes; the padding above makes the encoded array that long.
                binaryWriter.Write(nameb, 0, 400);
                binaryWriter.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Sets the clock with two separate exchanges, each with its own 0x01 handshake and 0xAA
        /// check: the date frame first, then the time frame. If the date step throws, the time is
        /// never sent.
        /// </summary>
        public void SendDateTime(UInt32 year, UInt32 month, UInt32 day, UInt32 hour, UInt32 min, UInt32 sec)
        {
            stream.WriteByte((byte)0x01);
            int result = stream.ReadByte();
            if (result != 0x01)
                throw CreateException("LP16", "Send adr ok, recv != 1");
            Byte[] send;
            using (var ms = new MemoryStream(100))
            {

                BinaryWriter binaryWriter = new BinaryWriter(ms);
                // Each field goes out as two raw bytes holding its tens and units digits, not as
                // ASCII; day 7 gives 00 07.
                binaryWriter.Write((byte)0x99);
                binaryWriter.Write((byte)(day / 10));
                binaryWriter.Write((byte)(day % 10));
                binaryWriter.Write((byte)(month / 10));
                binaryWriter.Write((byte)(month % 10));
                // Only the last two digits of the year are sent; a year ending in 24 goes out as
                // 02 04.
                year = year % 100;
                binaryWriter.Write((byte)(year / 10));
                binaryWriter.Write((byte)(year % 10));

                binaryWriter.Flush();
                send = ms.ToArray();
            }
            {
                byte[] cr = new Byte[2];
                {
                    // As in every exchange, the first reply byte is only counted, and the second
                    // must be 0xAA.
                    int CountRead = stream.Read(cr, 0, 1);
                    stream.Write(send, 0, send.Length);
                    CountRead += stream.Read(cr, 1, 1);
                    if (CountRead != 2)
                        throw CreateException("LP16", "Send adr ok, send date ok, recv < 2 bytes. " + CountRead);
                    if (cr[1] != 0xAA)
                        throw CreateException("LP16", "Send adr ok, send date ok, recv 2 bytes ok, recv result not 0xAA. cr[0] = " + cr[0] + "cr[1] = " + cr[1]);
                }
                // Second handshake, needed because the time goes to the scale as a separate
                // command.
                stream.WriteByte((byte)0x01);
                result = stream.ReadByte();
                if (result != 0x01)
                    throw CreateException("LP16", "Send adr ok, recv != 1");
                {
                    using (var ms = new MemoryStream(100))
                    {
                        BinaryWriter binaryWriter = new BinaryWriter(ms);
                        // Same digit-per-byte layout: hour 9, min 45, sec 30 gives 9A 00 09 04 05
                        // 03 00.
                        binaryWriter.Write((byte)0x9A);
                        binaryWriter.Write((byte)(hour / 10));
                        binaryWriter.Write((byte)(hour % 10));
                        binaryWriter.Write((byte)(min / 10));
                        binaryWriter.Write((byte)(min % 10));
                        binaryWriter.Write((byte)(sec / 10));
                        binaryWriter.Write((byte)(sec % 10));

                        binaryWriter.Flush();
                        send = ms.ToArray();
                    }
                    {
                        int CountRead = stream.Read(cr, 0, 1);
                        stream.Write(send, 0, send.Length);
                        CountRead += stream.Read(cr, 1, 1);
                        if (CountRead != 2)
                            throw CreateException("LP16", "Send adr ok, send time ok, recv < 2 bytes. " + CountRead);
                        if (cr[1] != 0xAA)
                            throw CreateException("LP16", "Send adr ok, send time ok, recv 2 bytes ok, recv result not 0xAA. cr[0] = " + cr[0] + "cr[1] = " + cr[1]);
                    }
                }
            }
        }
        /// <summary>
        /// Sends a 57-byte frame: command 0x94 followed by two 28-byte name fields. Only name1 and
        /// name2orAddress are encoded into it.
        /// </summary>
        public void SendShopName(uint shopNumber, string name1, string name2orAddress, string name3telnumber)
        {
            stream.WriteByte((byte)0x01);
            int result = stream.ReadByte();
            if (result != 0x01)
                throw CreateException("LP16", "Send adr ok, recv != 1");
            Byte[] send;
            using (var ms = new MemoryStream(100))
            {

                BinaryWriter binaryWriter = new BinaryWriter(ms);
                binaryWriter.Write((byte)0x94);
                // Cut to 28 chars, then zero-padded up to 28 bytes; code page 866 gives one byte
                // per char, so the field is 28 bytes long. A 10-char name is followed by 18 zero
                // bytes, and a null name throws.
                if (name1.Length > 28)
                    name1 = name1.Substring(0, 28);
                Byte[] nameb = Encoding.GetEncoding(866).GetBytes(name1);
                binaryWriter.Write(nameb);
                for (int i = 0; i < 28 - nameb.Length; i++)
                    binaryWriter.Write((byte)0x00);

                if (name2orAddress.Length > 28)
                    name2orAddress = name2orAddress.Substring(0, 28);
                nameb = Encoding.GetEncoding(866).GetBytes(name2orAddress);
                binaryWriter.Write(nameb);
                for (int i = 0; i < 28 - nameb.Length; i++)
                    binaryWriter.Write((byte)0x00);

                binaryWriter.Flush();
                send = ms.ToArray();
            }
            {
                byte[] cr = new Byte[2];
                {
                    int CountRead = stream.Read(cr, 0, 1);
                    stream.Write(send, 0, send.Length);
                    CountRead += stream.Read(cr, 1, 1);
                    if (CountRead != 2)
                        throw CreateException("LP16", "Send adr ok, send shop ok, recv < 2 bytes. " + CountRead);
                    if (cr[1] != 0xAA)
                        throw CreateException("LP16", "Send adr ok, send shop ok, recv 2 bytes ok, recv result not 0xAA. cr[0] = " + cr[0] + "cr[1] = " + cr[1]);
                }
            }
        }

        /// <summary>
        /// Sends command 0x8B, the PLU number as four little-endian bytes and keyNumber as one byte
        /// (low 8 bits only), six bytes in all. SpeedkeyNumber and SpeedkeyType are not part of the
        /// frame.
        /// </summary>
        public void SendSpeedkey(uint SpeedkeyNumber, uint SpeedkeyType, uint keyNumber, uint pluNumber)
        {
            stream.WriteByte((byte)0x01);
            int result = stream.ReadByte();
            if (result != 0x01)
                throw CreateException("LP16", "Send adr ok, recv != 1");
            Byte[] send;
            using (var ms = new MemoryStream(100))
            {

                BinaryWriter binaryWriter = new BinaryWriter(ms);
                binaryWriter.Write((byte)0x8B); //comand
                binaryWriter.Write(pluNumber);
                binaryWriter.Write((byte)keyNumber);

                binaryWriter.Flush();
                send = ms.ToArray();
            }
            {
                byte[] cr = new Byte[2];
                {
                    int CountRead = stream.Read(cr, 0, 1);
                    stream.Write(send, 0, send.Length);
                    CountRead += stream.Read(cr, 1, 1);
                    if (CountRead != 2)
                        throw CreateException("LP16", "Send adr ok, send key ok, recv < 2 bytes. " + CountRead);
                    if (cr[1] != 0xAA)
                        throw CreateException("LP16", "Send adr ok, send key ok, recv 2 bytes ok, recv result not 0xAA. cr[0] = " + cr[0] + "cr[1] = " + cr[1]);
                }
            }
        }

        /// <summary>
        /// Read-modify-write of the settings block. GetSettings fetches the current values in one
        /// exchange, label and barcode are replaced, and SetSettings writes everything back in a
        /// second exchange, so the other settings keep their values. Only GlobalLabel and
        /// GlobalBarcode are applied.
        /// </summary>
        public void SendSettingsLabelBarcode(UInt32 GlobalLabel, UInt32 GlobalBarcode,
        Boolean CLGlobalLabelHasPriority, UInt32 CLLabelLengthInMM, UInt32 CLTotalLabel,
        Boolean CLLabelInvert)
        {
            UInt32 dept, label, barcode, adjust, weightAutoPrint;
            Boolean priceEdit, priceEditSave, printPluNumber, printGroup, printDatePack, printLife, printLabelNumber, printTimePack;
            GetSettings(out dept, out label, out barcode, out adjust, out priceEdit, out priceEditSave, out printPluNumber, out printGroup, out printDatePack,
                        out printLife, out printLabelNumber, out printTimePack, out weightAutoPrint);
            label = GlobalLabel;
            barcode = GlobalBarcode;
            SetSettings(dept, label, barcode, adjust, priceEdit, priceEditSave, printPluNumber, printGroup, printDatePack,
                        printLife, printLabelNumber, printTimePack, weightAutoPrint);
        }
        /// <summary>
        /// Requests status with command 0x89 and, after the 0xAA reply, reads a 15-byte record
        /// straight from the stream. The record holds one status byte, a 16-bit weight, a 32-bit
        /// tare, a 32-bit unit price and a 32-bit PLU number, all little-endian.
        /// </summary>
        public void ReadCurrentStatus(out double statusWeight, out string statusPrice, out double statusWeightTare,
            out Boolean statusStable, out UInt32 statusDept, out UInt32 statusPlu)
        {
            stream.WriteByte((byte)0x01);
            int result = stream.ReadByte();
            if (result != 0x01)
                throw CreateException("LP16", "Send adr ok, recv != 1");
            Byte[] send;
            using (var ms = new MemoryStream(100))
            {

                BinaryWriter binaryWriter = new BinaryWriter(ms);
                binaryWriter.Write((byte)0x89); //comand
                binaryWriter.Flush();
                send = ms.ToArray();
            }
            {
                byte[] cr = new Byte[2];
                {
                    int CountRead = stream.Read(cr, 0, 1);
                    stream.Write(send, 0, send.Length);
                    CountRead += stream.Read(cr, 1, 1);
                    if (CountRead != 2)
                        throw CreateException("LP16", "Send adr ok, send key ok, recv < 2 bytes. " + CountRead);
                    if (cr[1] != 0xAA)
                        throw CreateException("LP16", "Send adr ok, send key ok, recv 2 bytes ok, recv result not 0xAA. cr[0] = " + cr[0] + "cr[1] = " + cr[1]);
                }

                // The reader wraps the shared stream and is not disposed, so the stream stays open
                // for later calls.
                BinaryReader binaryReader = new BinaryReader(stream);
                var res = binaryReader.ReadByte();
                var weight = binaryReader.ReadUInt16();
                // The tare field is read so that the price and PLU fields after it line up;
                // statusWeightTare is reported as 0 regardless.
                var weightTare = binaryReader.ReadUInt32();
                var unitPrice = binaryReader.ReadUInt32();
                var numPLU = binaryReader.ReadUInt32();

                // Weight is in thousandths: 1250 becomes 1.25, and status bit 0x80 makes it -1.25.
                // Decimal division keeps the value exact until the final conversion to double.
                decimal weightKg = weight;
                weightKg = weightKg / 1000;
                if ((res & 0x80) != 0)
                    weightKg = weightKg * (-1);
                statusWeight = (double)weightKg;
                // Unit price is in hundredths: 12345 becomes 123.45. It is formatted with
                // decimal.ToString under the current culture, so the decimal separator may be a
                // comma.
                decimal price = unitPrice;
                price = price / 100;
                statusPrice = price.ToString();
                statusWeightTare = 0;
                // Status bit 0x40 marks the weight as stable.
                statusStable = ((res & 0x40) != 0);
                statusDept = 1;     //LP16 hasn't
                statusPlu = numPLU;
            }
        }

        /// <summary>
        /// Writes a 10-byte settings frame: command 0x8A, then dept as three decimal-digit bytes.
        /// Label, barcode and adjust follow as single bytes (low 8 bits), then one flags byte and
        /// weightAutoPrint as two little-endian bytes. GetSettings reads back the same layout.
        /// </summary>
        public void SetSettings(UInt32 dept, UInt32 label, UInt32 barcode, UInt32 adjust,
            bool priceEdit, bool priceEditSave, bool printPluNumber, bool printGroup, bool printDatePack,
            bool printLife, bool printLabelNumber, bool printTimePack, UInt32 weightAutoPrint)
        {
            stream.WriteByte((byte)0x01);
            int result = stream.ReadByte();
            if (result != 0x01)
                throw CreateException("LP16", "Send adr ok, recv != 1");
            Byte[] send;
            using (var ms = new MemoryStream(100))
            {

                BinaryWriter binaryWriter = new BinaryWriter(ms);
                binaryWriter.Write((byte)0x8A); //comand
                // Hundreds, tens and units each take one byte, so dept 123 goes out as 01 02 03.
                binaryWriter.Write((byte)(dept / 100));
                binaryWriter.Write((byte)((dept % 100) / 10));
                binaryWriter.Write((byte)(dept % 10));
                binaryWriter.Write((byte)label);
                binaryWriter.Write((byte)barcode);
                binaryWriter.Write((byte)adjust);
                // Each boolean sets one bit, from priceEdit at 0x01 up to printTimePack at 0x80;
                // with only priceEdit and printLife true the byte is 0x21.
                byte flags = 0;
                if (priceEdit)
                    flags |= 0x01;
                if (priceEditSave)
                    flags |= 0x02;
                if (printPluNumber)
                    flags |= 0x04;
                if (printGroup)
                    flags |= 0x08;
                if (printDatePack)
                    flags |= 0x10;
                if (printLife)
                    flags |= 0x20;
                if (printLabelNumber)
                    flags |= 0x40;
                if (printTimePack)
                    flags |= 0x80;
                binaryWriter.Write(flags);
                // The cast to short keeps only the low 16 bits, so 70000 goes out as 4464.
                binaryWriter.Write((short)weightAutoPrint);

                binaryWriter.Flush();
                send = ms.ToArray();
            }
            {
                byte[] cr = new Byte[2];
                {
                    int CountRead = stream.Read(cr, 0, 1);
                    stream.Write(send, 0, send.Length);
                    CountRead += stream.Read(cr, 1, 1);
                    if (CountRead != 2)
                        throw CreateException("LP16", "Send adr ok, send settings ok, recv < 2 bytes. " + CountRead);
                    if (cr[1] != 0xAA)
                        throw CreateException("LP16", "Send adr ok, send settings ok, recv 2 bytes ok, recv result not 0xAA. cr[0] = " + cr[0] + "cr[1] = " + cr[1]);
                }
            }
        }

        /// <summary>
        /// Sends command 0x95 and, after the 0xAA reply, reads a 9-byte settings record in the
        /// layout SetSettings writes.
        /// </summary>
        private void GetSettings(out UInt32 dept, out UInt32 label, out UInt32 barcode, out UInt32 adjust,
            out bool priceEdit, out bool priceEditSave, out bool printPluNumber, out bool printGroup, out bool printDatePack,
            out bool printLife, out bool printLabelNumber, out bool printTimePack, out UInt32 weightAutoPrint)
        {
            stream.WriteByte((byte)0x01);
            int result = stream.ReadByte();
            if (result != 0x01)
                throw CreateException("LP16", "Send adr ok, recv != 1");
            Byte[] send;
            using (var ms = new MemoryStream(100))
            {

                BinaryWriter binaryWriter = new BinaryWriter(ms);
                binaryWriter.Write((byte)0x95); //comand
                binaryWriter.Flush();
                send = ms.ToArray();
            }
            {
                byte[] cr = new Byte[2];
                {
                    int CountRead = stream.Read(cr, 0, 1);
                    stream.Write(send, 0, send.Length);
                    CountRead += stream.Read(cr, 1, 1);
                    if (CountRead != 2)
                        throw CreateException("LP16", "Send adr ok, read settings ok, recv < 2 bytes. " + CountRead);
                    if (cr[1] != 0xAA)
                        throw CreateException("LP16", "Send adr ok, read settings ok, recv 2 bytes ok, recv result not 0xAA. cr[0] = " + cr[0] + "cr[1] = " + cr[1]);
                }
                BinaryReader binaryReader = new BinaryReader(stream);
                // C# evaluates operands left to right, so the three digit bytes are consumed in
                // order; 01 02 03 gives 123.
                dept = binaryReader.ReadByte() * 100u + binaryReader.ReadByte() * 10u + binaryReader.ReadByte();
                label = binaryReader.ReadByte();
                barcode = binaryReader.ReadByte();
                adjust = binaryReader.ReadByte();
                // Same bit assignments as in SetSettings, so values read here can be written back
                // unchanged, as SendSettingsLabelBarcode does.
                byte flags = binaryReader.ReadByte();
                priceEdit = (flags & 0x01) != 0;
                priceEditSave = (flags & 0x02) != 0;
                printPluNumber = (flags & 0x04) != 0;
                printGroup = (flags & 0x08) != 0;
                printDatePack = (flags & 0x10) != 0;
                printLife = (flags & 0x20) != 0;
                printLabelNumber = (flags & 0x40) != 0;
                printTimePack = (flags & 0x80) != 0;
                // ReadUInt16 is little-endian, matching the two bytes SetSettings writes.
                weightAutoPrint = binaryReader.ReadUInt16();
            }
        }
    }
}
