/*
 * Drives a label-printing scale over a caller-supplied Stream by building binary command frames
 * and reading the scale's replies. Each frame is built with BinaryWriter in a MemoryStream as a
 * 'W' or 'R' byte, a command letter, four zero bytes, 0x2C, a little-endian UInt16 payload length,
 * ':', the payload, ':', a one-byte sum of every byte from index 2 on, and 0x0D. Frames that store
 * data are followed by CheckResult, which consumes a fixed 17-byte acknowledgement. Frames whose
 * reply carries data parse that reply in place with BinaryReader on the same stream, so a reply
 * left partly unread would be taken as the start of the next one. PLU records use one of two
 * layouts chosen by DynamicMemory. Status is filled by UpdateCurrentState and read by
 * ReadCurrentStatus, and SendSpeedkey does a read-modify-write of a whole key table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace ZenreTix
{
    /// <summary>
    /// Hides the class from COM; it derives from SenderScaleData and keeps all its connection state
    /// in the public stream property.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    class ScaleCL5J : SenderScaleData
    {
        /// <summary>
        /// A complete, pre-built frame that ClearPluAndMsgCL5J writes unchanged, so no checksum is
        /// computed for it at run time.
        /// </summary>
        private readonly byte[] commandClearMemory = new byte[] { 0x57, 0x4C, 0x00, 0x00, 0x00, 0x00, 0x2C, 0x06, 0x00, 0x3A, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x3A, 0xA6, 0x0D };
        /// <summary>
        /// Upper bound in seconds for the polling loop in ClearPluAndMsgCL5J, measured from when
        /// the clear frame was written.
        /// </summary>
        private const int maxTimeClearPluSecond = 30;
        /// <summary>
        /// Fixed byte widths of the text fields; the matching senders cut the text one character
        /// short of these where a zero terminator must fit.
        /// </summary>
        private const int sizePCSText = 10;
        private const int sizeOriginText = 32;
        private const int sizeScrollMessage = 100;
        private const int sizeScrollMessageText = 80;
        private const int sizeSaleMessage = 30;
        private const int sizeBarcode = 31;

        /// <summary>
        /// Payload length the status reply must carry: eight one-byte flags, five UInt32 values and
        /// one UInt16, 8 + 20 + 2 = 30.
        /// </summary>
        private const int sizeReadStatusData = 30;

        /// <summary>
        /// Field order and widths mirror the order in which UpdateCurrentState reads the status
        /// reply, so a field cannot be reordered here without changing that reader.
        /// </summary>
        public struct StatusInfo
        {
            public Byte loadFlag;
            public Byte stableFlag;
            public Byte tareFlag;
            public Byte dualRange;
            public Byte weightUnit;
            public Byte weightDecimalPoint;
            public Byte priceDecimalPoint;
            public Byte reserved;
            public UInt32 tare;
            public UInt32 weight;
            public UInt32 price;
            public UInt32 totalPrice;
            public UInt32 plu;
            public UInt32 dep;

            
        }
        /// <summary>
        /// Shared between UpdateCurrentState, which overwrites it from each status reply, and
        /// ReadCurrentStatus, which converts it for callers.
        /// </summary>
        public StatusInfo Status;
        private const int paramNumberBeginStrValue = 801;
        private const int paramNumberEndStrValue = 805;
        /// <summary>
        /// Parameter numbers written by SendSettingsLabelBarcode through SetParam.
        /// </summary>
        private const int paramNumberGlobalLabelHasPriority = 414;
        private const int paramNumberLabelLength = 601;
        private const int paramNumberGlobalLabel = 726;
        private const int paramNumberTotalLabel = 727;
        private const int paramNumberGlobalBarcodeNumber = 728;
        private const int paramNumberInvertLabel = 729;
        /// <summary>
        /// Width of a string parameter field; SetParam keeps at most 22 characters so one zero
        /// always follows.
        /// </summary>
        private const int sizeParamStr = 23;
        /// <summary>
        /// Payload length of a numeric parameter frame: a 4-byte parameter number plus a 4-byte
        /// value.
        /// </summary>
        private const int sizeSetParamUint = 8;
        /// <summary>
        /// Number of UInt32 entries in one speedkey table as read and written by SendSpeedkey.
        /// </summary>
        private const int countSpeedkey = 144;
        /// <summary>
        /// Speedkey payload size: two UInt16 identifiers plus 144 four-byte entries, 2 + 2 + 576 =
        /// 580.
        /// </summary>
        private const int sizeKeyStructure = 580;
        /// <summary>
        /// Shop text field widths; SendShopName writes them in the order 26, 20, 80.
        /// </summary>
        private const int sizeShopName1 = 26;
        private const int sizeShopName3 = 20;
        private const int sizeShopName2 = 80;
        /// <summary>
        /// Shop payload length: a 4-byte shop number plus the three text fields, 4 + 26 + 20 + 80 =
        /// 130.
        /// </summary>
        private const int sizeShopStructureLen = 130;
        /// <summary>
        /// Split points for dynamic PLU messages: the first 450 characters travel with the PLU
        /// record and up to 600 more travel in a second frame.
        /// </summary>
        private const int sizeDirectMessageDynamicPart1 = 450;
        private const int sizeDirectMessageDynamicPart2 = 600;
        /// <summary>
        /// Byte length of the PLU record before its message, matching the fields written by
        /// CreatePluDataCL5J: 92 bytes of department, number, type and names plus 55 bytes of
        /// codes, prices, dates and numbers.
        /// </summary>
        private const int sizePluStructure = 147;
        /// <summary>
        /// Only used in MemoryStream capacities; the streams grow as needed, so this value never
        /// limits a frame's size.
        /// </summary>
        private const int sizeByteCommandAdd = 16;
        /// <summary>
        /// First byte of an acknowledgement that reports success; any other first byte sends
        /// CheckResult to GetErrNumber.
        /// </summary>
        private const int resultOk = 0x47;
        /// <summary>
        /// Total length of an acknowledgement reply; CheckResult, GetErrNumber and SendLabel each
        /// read this many bytes.
        /// </summary>
        private const int resultLen = 0x11;
        /// <summary>
        /// Width of the text field in a stand-alone message frame built by CreateMsgDataCL5J.
        /// </summary>
        private const int sizeIndirectMessage = 400;
        /// <summary>
        /// Width of the message field in the static PLU layout; the text is cut to fit.
        /// </summary>
        private const int sizeDirectMessageStaticMemory = 300;
        /// <summary>
        /// The checksum skips the first two bytes of each frame, so it starts after the 'W' or 'R'
        /// byte and the command letter.
        /// </summary>
        private const int startAccChecksum = 2;

        /// <summary>
        /// False selects the static PLU layout with a 300-byte message; true selects the split,
        /// variable-length layout.
        /// </summary>
        public bool DynamicMemory { set; get; }

        /// <summary>
        /// Must be set before any command; every frame is written to it and every reply read from
        /// it, so reads rely on its read timeout to fail rather than block.
        /// </summary>
        public Stream stream {set;get;}
        /// <summary>
        /// Fixed widths of the two PLU names and the third text field written after them.
        /// </summary>
        private const int sizePluName1 = 40;
        private const int sizePluName2 = 40;
        private const int sizePluName3 = 5;


        /// <summary>
        /// Routes to the static or dynamic PLU writer according to DynamicMemory; both write the
        /// frame and wait for the scale's acknowledgement.
        /// </summary>
        public void SendPLU(UInt32 pluDept, UInt32 pluNumber, UInt32 pluType, string pluName1, string pluName2, string pluStrLogo, UInt32 pluGroupCode, UInt32 pluItemCode,
            UInt32 pluFixedPrice, UInt32 pluPrice, UInt32 pluWeightTare, UInt32 pluDatePack, UInt32 pluTimePack, UInt32 pluDateLife, UInt32 pluTimeLife,
            UInt32 pluNumberMsg, string pluTextMessage, UInt32 pluNumberLabel, UInt32 pluNumberBarcode, UInt32 pluDateCreate, UInt32 pluTextNumber, UInt32 pluSYmbol, UInt32 pluExtPCS,
            UInt32 pluExtOrigin, UInt32 pluExtBar2, UInt32 pluExtFixedWeight, UInt32 pluLP16logoNumber)
        {
            if (!DynamicMemory)
            {
                SendPLUCL5J(pluDept, pluNumber, pluType, pluName1, pluName2, pluStrLogo, pluGroupCode, pluItemCode,
               pluFixedPrice, pluPrice, pluWeightTare, pluDatePack, pluTimePack, pluDateLife, pluTimeLife,
               pluNumberMsg, pluTextMessage, pluNumberLabel, pluNumberBarcode, pluDateCreate, pluTextNumber, pluSYmbol, pluExtPCS,
               pluExtOrigin, pluExtBar2, pluExtFixedWeight);

            }
            else
            {
                SendPLUCL5J_Dynamic(pluDept, pluNumber, pluType, pluName1, pluName2, pluStrLogo, pluGroupCode, pluItemCode,
                    pluFixedPrice, pluPrice, pluWeightTare, pluDatePack, pluTimePack, pluDateLife, pluTimeLife,
                   pluNumberMsg, pluTextMessage, pluNumberLabel, pluNumberBarcode, pluDateCreate, pluTextNumber, pluSYmbol, pluExtPCS,
                   pluExtOrigin, pluExtBar2, pluExtFixedWeight);
            }

        }

        /// <summary>
        /// Sends only the message number and text as a stand-alone message record.
        /// </summary>
        public void SendMSG(UInt32 pluDept, UInt32 pluNumber, UInt32 pluType, string pluName1, string pluName2, string pluStrLogo, UInt32 pluGroupCode, UInt32 pluItemCode,
           UInt32 pluFixedPrice, UInt32 pluPrice, UInt32 pluWeightTare, UInt32 pluDatePack, UInt32 pluTimePack, UInt32 pluDateLife, UInt32 pluTimeLife,
           UInt32 pluNumberMsg, string pluTextMessage, UInt32 pluNumberLabel, UInt32 pluNumberBarcode, UInt32 pluDateCreate, UInt32 pluTextNumber, UInt32 pluSYmbol, UInt32 pluExtPCS,
           UInt32 pluExtOrigin, UInt32 pluExtBar2, UInt32 pluExtFixedWeight, UInt32 pluLP16logoNumber)
        {

            SendMSGCL5J(pluNumberMsg, pluTextMessage);

        }

        /// <summary>
        /// Clears the scale's PLU and message memory, waiting up to 30 s for the acknowledgement.
        /// </summary>
        public void ClearPluAndMsg()
        {
            ClearPluAndMsgCL5J();
        }

        /// <summary>
        /// Sends the clear-memory frame, then keeps polling for the reply until
        /// maxTimeClearPluSecond (30 s) have passed, because clearing can take longer than a single
        /// read timeout. An error reply is thrown at once.
        /// </summary>
        private void ClearPluAndMsgCL5J()
        {

                   // The frame is sent as-is with no Flush call here.
                   byte[] bs =  commandClearMemory;
                   
                   stream.Write(bs, 0, bs.Length);                 

                   DateTime TimerStart = DateTime.Now;

                   while (true)
                   {

                       try
                       {
                           CheckResult("Clear all PLU");
                           break;
                       }
                       catch (ScaleCL5JException ex) when (ex.Message.Contains(" Bad length. "))
                       {
                           // Only a missing reply is read again; an error reply propagates at
                           // once. Elapsed time is counted from when the command was sent, not
                           // from the last failed read. Once 30 s have passed, the last CheckResult
                           // exception propagates.
                           double time = DateTime.Now.Subtract(TimerStart).TotalSeconds;
                           if (time >= maxTimeClearPluSecond)
                               throw;
                           continue;
                       }

                   }

        }

        /// <summary>
        /// Thrown for protocol and reply errors; ClearPluAndMsgCL5J matches its message text, so
        /// the wording built by CheckResult must keep " Bad length. ".
        /// </summary>
        public class ScaleCL5JException : Exception
        {
            public ScaleCL5JException(string error)
                : base(error)
            {}
            public ScaleCL5JException(string error, Exception inner)
                : base(error,inner)
            { }

            
        }

        /// <summary>
        /// Builds, but does not throw, an exception whose message joins a fixed prefix, the model
        /// name and the error text; callers throw the result.
        /// </summary>
        public ScaleCL5JException CreateException(string model, string error)
        {
         return new ScaleCL5JException("PribeVan_DLL_printScale error. Model "+model+", error: "+error);            
        }
          
        /// <summary>
        /// Builds the message frame, sends it and throws if the acknowledgement is missing or
        /// reports an error.
        /// </summary>
        private void SendMSGCL5J(UInt32 msgNumber, string msgText)
        {
                    byte[] bsPLU=CreateMsgDataCL5J(msgNumber, msgText);                   

                    stream.Write(bsPLU, 0, bsPLU.Length);
                    stream.Flush();

                    CheckResult("Send MSG");                   


        }    
        /// <summary>
        /// Sends one PLU in the static layout and waits for the acknowledgement; a rejected record
        /// surfaces as an exception from CheckResult.
        /// </summary>
        private void SendPLUCL5J(UInt32 pluDept, UInt32 pluNumber, UInt32 pluType, string pluName1, string pluName2, string pluStrLogo, UInt32 pluGroupCode, UInt32 pluItemCode,
            UInt32 pluFixedPrice, UInt32 pluPrice, UInt32 pluWeightTare, UInt32 pluDatePack, UInt32 pluTimePack, UInt32 pluDateLife, UInt32 pluTimeLife,
            UInt32 pluNumberMsg, string pluTextMessage, UInt32 pluNumberLabel, UInt32 pluNumberBarcode, UInt32 pluDateCreate, UInt32 pluTextNumber, UInt32 pluSYmbol, UInt32 pluExtPCS,
            UInt32 pluExtOrigin, UInt32 pluExtBar2, UInt32 pluExtFixedWeight)
        {

                    byte[] bsPLU = CreatePluDataCL5J(pluDept, pluNumber, pluType, pluName1, pluName2, pluStrLogo, pluGroupCode, pluItemCode,
            pluFixedPrice, pluPrice, pluWeightTare, pluDatePack, pluTimePack, pluDateLife, pluTimeLife,
            pluNumberMsg, pluTextMessage, pluNumberLabel, pluNumberBarcode, pluDateCreate, pluTextNumber, pluSYmbol, pluExtPCS,
            pluExtOrigin, pluExtBar2, pluExtFixedWeight);

                    stream.Write(bsPLU, 0, bsPLU.Length);
                    stream.Flush();
                    
                    CheckResult("Send PLU");
              
        }

        /// <summary>
        /// Builds a 'W','M' frame whose payload is the 4-byte message number followed by a 400-byte
        /// text field, so the length field is fixed at 404.
        /// </summary>
        private byte[] CreateMsgDataCL5J(UInt32 msgNumber, string msgText)
        { 
             // Capacity is only a starting size for the buffer.
             MemoryStream ms = new MemoryStream(sizeByteCommandAdd + sizeIndirectMessage + 4);
             BinaryWriter bw = new BinaryWriter(ms);
             bw.Write((byte)'W');
             bw.Write((byte)'M');

             // Four zero bytes sit between the command letter and 0x2C in every frame this class
             // builds.
             bw.Write((UInt32)0);

             bw.Write((byte)0x2C);
             // Little-endian payload length; it counts only the bytes between the two ':'
             // separators.
             bw.Write((UInt16)(sizeIndirectMessage + 4));

             bw.Write((byte)':');


             bw.Write(msgNumber);
             // The text is cut to 400 characters or padded with zeros, so the payload always has
             // the declared length for text in code page 1251.
             AddStrToWriter(bw, msgText, sizeIndirectMessage, true);


             bw.Write((byte)':');
             bw.Flush();


             // The checksum covers bytes from index 2 up to and including the closing ':', and
             // byte addition wraps modulo 256.
             byte[] bs = ms.ToArray();
             byte checkSum = 0;
             for (int i = startAccChecksum; i < bs.Length; i++)
             {
                 checkSum += bs[i];
             }

             // Checksum and 0x0D are appended to the same stream, so the returned array holds the
             // whole frame.
             bw.Write(checkSum);
             bw.Write((byte)0x0D);
             bw.Flush();

             return ms.ToArray();
           
        }

        /// <summary>
        /// Lays out the static PLU frame: a 147-byte record followed by a 300-byte message field,
        /// declared as 447 bytes of payload.
        /// </summary>
        private byte[] CreatePluDataCL5J(UInt32 pluDept, UInt32 pluNumber, UInt32 pluType, string pluName1, string pluName2, string pluName3, UInt32 pluGroupCode, UInt32 pluItemCode,
            UInt32 pluFixedPrice, UInt32 pluPrice, UInt32 pluWeightTare, UInt32 pluDatePack, UInt32 pluTimePack, UInt32 pluDateLife, UInt32 pluTimeLife,
            UInt32 pluNumberMsg, string pluTextMessage, UInt32 pluNumberLabel, UInt32 pluNumberBarcode, UInt32 pluDateCreate, UInt32 pluTextNumber, UInt32 pluSYmbol, UInt32 pluExtPCS,
            UInt32 pluExtOrigin, UInt32 pluExtBar2, UInt32 pluExtFixedWeight)
        {

            // Capacity only; the text length used here does not limit the frame.
            MemoryStream ms = new MemoryStream(sizePluStructure + pluTextMessage.Length + sizeByteCommandAdd + 4);
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write((byte)'W');
            bw.Write((byte)'L');

            bw.Write((UInt32)0);

            bw.Write((byte)0x2C);
            int sizeMessage = sizeDirectMessageStaticMemory;
            // 147 + 300 = 447, matching the bytes written between the separators below.
            bw.Write((UInt16)(sizePluStructure + sizeMessage));

         


            bw.Write((byte)':');


            // Department is narrowed to 16 bits and the PLU number kept at 32 bits; higher
            // department bits are dropped by the cast.
            bw.Write((UInt16)pluDept);
            bw.Write(pluNumber);
            bw.Write((byte)pluType);
            // Each name occupies a fixed-width field, cut if longer and zero-padded if shorter, so
            // later fields keep their offsets.
            AddStrToWriter(bw, pluName1, sizePluName1, true);
            AddStrToWriter(bw, pluName2, sizePluName2, true);
            AddStrToWriter(bw, pluName3, sizePluName3, true);



            // Several UInt32 inputs are cast to UInt16 or byte here, which silently drops their
            // upper bits.
            bw.Write((UInt16)pluGroupCode);
            bw.Write((UInt16)pluNumberLabel);
            bw.Write((UInt16)0);
            bw.Write((UInt16)pluExtOrigin);
            bw.Write((byte)0);
            bw.Write(pluExtFixedWeight);
            bw.Write(pluItemCode);
            bw.Write((UInt16)pluExtPCS);
            bw.Write((byte)pluSYmbol);
            // A one-byte flag selects which price follows: 0 with the ordinary price when no fixed
            // price is given, 1 with the fixed price otherwise.
            if (pluFixedPrice == 0)
            {
                bw.Write((byte)0);
                bw.Write(pluPrice);
            }
            else
            {
                bw.Write((byte)1);
                bw.Write(pluFixedPrice);
            }

            // Four zero bytes and later single zero bytes keep unused slots so the record stays
            // 147 bytes.
            bw.Write((UInt32)0);
            bw.Write(pluWeightTare);
            bw.Write((byte)0);
            bw.Write((UInt16)pluNumberBarcode);
            bw.Write((UInt16)pluExtBar2);
            bw.Write((UInt16)pluDateCreate);
            bw.Write((UInt16)pluDatePack);
            bw.Write((byte)pluTimePack);
            bw.Write(pluDateLife);
            bw.Write((byte)pluTimeLife);
            bw.Write((UInt16)pluNumberMsg);
            bw.Write((UInt16)0);
            bw.Write((UInt16)0);
            bw.Write((byte)pluTextNumber);
            // The message field is fixed at 300 bytes regardless of the text's length.
            AddStrToWriter(bw, pluTextMessage, sizeDirectMessageStaticMemory, true);

            bw.Write((byte)':');
            bw.Flush();


            // Same checksum rule as every other frame: sum of bytes from index 2 through the
            // closing ':'.
            byte[] bs = ms.ToArray();
            byte checkSum = 0;
            for (int i = startAccChecksum; i < bs.Length; i++)
            {
                checkSum += bs[i];
            }

            bw.Write(checkSum);
            bw.Write((byte)0x0D);
            bw.Flush();

            return ms.ToArray();
           


        }

        /// <summary>
        /// Writes str as code page 1251 bytes into a field of len bytes. Text longer than len is
        /// cut and written without a terminator; shorter text gets one zero. With AddNull, zeros
        /// then fill the rest. Example: "ABC" with len 5 writes 41 42 43, one zero (the string is
        /// now counted as 4), then 5 - 4 = 1 more zero, 5 bytes in all. A null str throws at the
        /// first Length check.
        /// </summary>
        private void AddStrToWriter(BinaryWriter bw, string str, int len, bool AddNull)
        {
            if (str.Length > len)
                str = str.Substring(0, len);
            bw.Write(Encoding.GetEncoding(1251).GetBytes(str));
            // The appended space only counts the zero just written so the padding loop below fills
            // the remaining bytes.
            if (str.Length < len)
            {
                bw.Write((Byte)0);
                str += ' ';
            }
            // Without AddNull a short string gets only its single zero and no padding.
            if (AddNull)
                if (str.Length < len)
                {
                    for (int i = 0; i < (len - str.Length); i++)
                    {
                        bw.Write((Byte)0);
                    }
                }
        }

        /// <summary>
        /// Builds the dynamic PLU frames. The first ('W','L') carries the 147-byte record and part
        /// 1 plus one zero. The second ('W','l'), built only when part 2 is not empty, carries a
        /// 4-byte key and part 2 plus one zero. Both are returned through out parameters for the
        /// caller to send in order.
        /// </summary>
        private void CreatePluDataCL5J_Dynamic(UInt32 pluDept, UInt32 pluNumber, UInt32 pluType, string pluName1, string pluName2, string pluName3, UInt32 pluGroupCode, UInt32 pluItemCode,
            UInt32 pluFixedPrice, UInt32 pluPrice, UInt32 pluWeightTare, UInt32 pluDatePack, UInt32 pluTimePack, UInt32 pluDateLife, UInt32 pluTimeLife,
            UInt32 pluNumberMsg, string msgPart1,string msgPart2, UInt32 pluNumberLabel, UInt32 pluNumberBarcode, UInt32 pluDateCreate, UInt32 pluTextNumber, UInt32 pluSYmbol, UInt32 pluExtPCS,
            UInt32 pluExtOrigin, UInt32 pluExtBar2, UInt32 pluExtFixedWeight,out byte[] bs1,out byte[] bs2)
        {

            MemoryStream ms1 = new MemoryStream(sizePluStructure + msgPart1.Length + sizeByteCommandAdd + 4);
            BinaryWriter bw1 = new BinaryWriter(ms1);
            bw1.Write((byte)'W');
            bw1.Write((byte)'L');

            bw1.Write((UInt32)0);

            bw1.Write((byte)0x2C);
            // The declared length adds part 2's length and one terminator to the record and part
            // 1; example: parts of 450 and 150 characters give 147 + 450 + 150 + 1 = 748.
            bw1.Write((UInt16)(sizePluStructure + msgPart1.Length + msgPart2.Length + 1));

         


            bw1.Write((byte)':');


            bw1.Write((UInt16)pluDept);
            bw1.Write(pluNumber);
            bw1.Write((byte)pluType);
            AddStrToWriter(bw1, pluName1, sizePluName1, true);
            AddStrToWriter(bw1, pluName2, sizePluName2, true);
            AddStrToWriter(bw1, pluName3, sizePluName3, true);



            bw1.Write((UInt16)pluGroupCode);
            bw1.Write((UInt16)pluNumberLabel);
            bw1.Write((UInt16)0);
            bw1.Write((UInt16)pluExtOrigin);
            bw1.Write((byte)0);
            bw1.Write(pluExtFixedWeight);
            bw1.Write(pluItemCode);
            bw1.Write((UInt16)pluExtPCS);
            bw1.Write((byte)pluSYmbol);
            if (pluFixedPrice == 0)
            {
                bw1.Write((byte)0);
                bw1.Write(pluPrice);
            }
            else
            {
                bw1.Write((byte)1);
                bw1.Write(pluFixedPrice);
            }

            bw1.Write((UInt32)0);
            bw1.Write(pluWeightTare);
            bw1.Write((byte)0);
            bw1.Write((UInt16)pluNumberBarcode);
            bw1.Write((UInt16)pluExtBar2);
            bw1.Write((UInt16)pluDateCreate);
            bw1.Write((UInt16)pluDatePack);
            bw1.Write((byte)pluTimePack);
            bw1.Write(pluDateLife);
            bw1.Write((byte)pluTimeLife);
            bw1.Write((UInt16)pluNumberMsg);
            bw1.Write((UInt16)0);
            bw1.Write((UInt16)0);
            bw1.Write((byte)pluTextNumber);
            // Field width is the text length plus one, so exactly one zero follows part 1.
            AddStrToWriter(bw1, msgPart1, msgPart1.Length + 1, true);

            bw1.Write((byte)':');
            bw1.Flush();


            byte[] bs = ms1.ToArray();
            byte checkSum = 0;
            for (int i = startAccChecksum; i < bs.Length; i++)
            {
                checkSum += bs[i];
            }

            bw1.Write(checkSum);
            bw1.Write((byte)0x0D);
            bw1.Flush();

            // bs1 holds the complete first frame, checksum and terminator included.
            bs1 = ms1.ToArray();
            

            // An empty part 2 yields an empty array, which SendPLUCL5J_Dynamic does not send.
            if (msgPart2.Length > 0)
            {
                MemoryStream ms2 = new MemoryStream(4+ msgPart2.Length + sizeByteCommandAdd + 4);
                BinaryWriter bw2 = new BinaryWriter(ms2);
                bw2.Write((byte)'W');
                // The lower-case 'l' distinguishes the second frame from the 'W','L' record frame.
                bw2.Write((byte)'l');

                bw2.Write((UInt32)0);

                bw2.Write((byte)0x2C);              
                // Example: parts of 450 and 150 characters give 4 + 450 + 150 + 1 = 605.
                bw2.Write((UInt16)(4+ msgPart1.Length + msgPart2.Length + 1));

                bw2.Write((byte)':');


                // The key combines department and number; department 2 and PLU 15 give 2000015.
                // The product is unchecked UInt32 arithmetic, so a department of 4295 or more
                // wraps.
                bw2.Write(pluDept*1000000 +pluNumber);
                AddStrToWriter(bw2, msgPart2, msgPart2.Length + 1, true);

                bw2.Write((byte)':');
                bw2.Flush();


                byte[] bsOt2 = ms2.ToArray();
                byte checkSumOt2 = 0;
                for (int i = startAccChecksum; i < bsOt2.Length; i++)
                {
                    checkSumOt2 += bsOt2[i];
                }

                bw2.Write(checkSumOt2);
                bw2.Write((byte)0x0D);
                bw2.Flush();

                bs2 = ms2.ToArray();
            }
            else
            {
                
                // An empty array rather than null, so the out parameter is always assigned.
                bs2 = new byte[0];
            }

        }

        /// <summary>
        /// Requests the second message part of a dynamic PLU by its combined key and returns the
        /// text with zeros removed. The reply is checked for ':' and an echo of the key before an
        /// error reply is reported.
        /// </summary>
        public string ReadPLUCL5J_Dynamic_Part2(UInt32 DeptPLUNumber)
        {
            byte[] bsPLU;
            {
                MemoryStream ms = new MemoryStream(sizeByteCommandAdd);
                BinaryWriter bw = new BinaryWriter(ms);
                bw.Write((byte)'R');
                bw.Write((byte)'l');

                bw.Write((UInt32)0);

                bw.Write((byte)0x2C);
          
                // The request payload is just the 4-byte key.
                bw.Write((UInt16)4);

           

                bw.Write((byte)':');


                bw.Write(DeptPLUNumber);
        

                bw.Write((byte)':');
                bw.Flush();


                byte[] bs = ms.ToArray();
                byte checkSum = 0;
                for (int i = startAccChecksum; i < bs.Length; i++)
                {
                    checkSum += bs[i];
                }

                bw.Write(checkSum);
                bw.Write((byte)0x0D);
                bw.Flush();

                bsPLU = ms.ToArray();
            }

            stream.Write(bsPLU, 0, bsPLU.Length);
            stream.Flush();

            BinaryReader br = new BinaryReader(stream);
            Byte answ = br.ReadByte();
            bool isError = false;
            // An error reply is still parsed through its header and key before the error number is
            // read and thrown.
            if (answ != 'W')
            {
                isError = true;
            }
            // Assumes the reply mirrors the request framing: these six bytes hold the command
            // letter, four zero bytes and 0x2C.
            br.ReadBytes(6);
            
            // Widened to UInt32 so the subtractions below are done in UInt32 arithmetic.
            UInt32 len = br.ReadUInt16();
           
            if (br.ReadByte() != ':')
            {
                throw CreateException("CL5000J", "Fail read plu(1)");
            }

            // The reply must echo the requested key; a different key means the reply belongs to
            // another PLU.
            if (br.ReadUInt32() != DeptPLUNumber)
            {

                throw CreateException("CL5000J", "Fail read plu(2)");
            }

            // On an error reply the byte after the key is taken as the error number.
            if (isError)
            {
                byte errNumber = br.ReadByte();
                throw CreateException("CL5000J", "Fail read plu(2) Err Number " + errNumber);
            }
       

            // The text length is the payload minus the 4-byte key and the 450 characters that
            // travel in the first frame; a length of 754 gives 754 - 4 - 450 = 300 bytes read.
            len = len - 4;
            len = len - sizeDirectMessageDynamicPart1;
           
            string textMessage= Encoding.GetEncoding(1251).GetString(br.ReadBytes((int)len));
            

            // Reads ':', the checksum and 0x0D; only the last byte is checked and the checksum is
            // not verified.
            byte[] bb = br.ReadBytes(3);
           
            if (bb[2] != 0x0D)
            {
                throw CreateException("CL5000J", "Read plu, bad last symbol");
            }
            // Zero bytes from the terminator and padding are dropped from the returned text.
            textMessage=textMessage.Replace("\0","");
            return textMessage;

       }

        /// <summary>
        /// Reads a dynamic PLU by sending an 'R','L' request with the combined key. It parses the
        /// 147-byte record field by field in the order CreatePluDataCL5J_Dynamic writes it, then
        /// reads part 1 of the message. It fetches part 2 with a second request when the reply is
        /// longer than part 1 plus its terminator.
        /// </summary>
        public void ReadPLUCL5J_Dynamic(UInt32 pluDept, UInt32 pluNumber, out UInt32 pluType, out string pluName1, out string pluName2, out string pluStrLogo, out UInt32 pluGroupCode, out UInt32 pluItemCode,
         out UInt32 pluFixedPrice, out UInt32 pluPrice, out UInt32 pluWeightTare, out UInt32 pluDatePack, out UInt32 pluTimePack, out UInt32 pluDateLife, out UInt32 pluTimeLife,
         out UInt32 pluNumberMsg, out string pluTextMessage, out UInt32 pluNumberLabel, out UInt32 pluNumberBarcode, out UInt32 pluDateCreate, out UInt32 pluTextNumber, out UInt32 pluSYmbol, out UInt32 pluExtPCS,
         out UInt32 pluExtOrigin, out UInt32 pluExtBar2, out UInt32 pluExtFixedWeight)
        {

            // Same key formula as the second write frame: department times 1000000 plus PLU
            // number.
            UInt32 indexPlu=pluDept * 1000000 + pluNumber;

            byte[] bsPLU;
            {
                MemoryStream ms = new MemoryStream(sizeByteCommandAdd);
                BinaryWriter bw = new BinaryWriter(ms);
                bw.Write((byte)'R');
                bw.Write((byte)'L');

                bw.Write((UInt32)0);

                bw.Write((byte)0x2C);

                bw.Write((UInt16)4);



                bw.Write((byte)':');


                bw.Write(indexPlu);


                bw.Write((byte)':');
                bw.Flush();


                byte[] bs = ms.ToArray();
                byte checkSum = 0;
                for (int i = startAccChecksum; i < bs.Length; i++)
                {
                    checkSum += bs[i];
                }

                bw.Write(checkSum);
                bw.Write((byte)0x0D);
                bw.Flush();

                bsPLU = ms.ToArray();
            }


            stream.Write(bsPLU, 0, bsPLU.Length);
            stream.Flush();         
            BinaryReader br = new BinaryReader(stream);
            Byte answ = br.ReadByte();
            
            // Unlike the part 2 reader, a first byte other than 'W' is rejected at once.
            if (answ != 'W')
            {
                throw CreateException("CL5000J", "Fail read plu(0)");
            }
            // Skips the rest of the header as in ReadPLUCL5J_Dynamic_Part2.
            br.ReadBytes(6);
            UInt32 len = br.ReadUInt16();

            if (br.ReadByte() != ':')
            {
                throw CreateException("CL5000J", "Fail read plu(1)");
            }

            // The reply must echo the key; otherwise the record would be parsed from the wrong
            // data.
            if (br.ReadUInt32() != indexPlu)
            {

                throw CreateException("CL5000J", "Fail read plu(2)");
            }

            // The echoed department and number go into the value parameters, so the caller's own
            // variables are unchanged.
            pluDept = br.ReadUInt16();
            pluNumber = br.ReadUInt32();
            pluType = br.ReadByte();
            pluName1 = Encoding.GetEncoding(1251).GetString(br.ReadBytes(sizePluName1));
            pluName2 = Encoding.GetEncoding(1251).GetString(br.ReadBytes(sizePluName2));
            pluStrLogo = Encoding.GetEncoding(1251).GetString(br.ReadBytes(sizePluName3));
            pluGroupCode = br.ReadUInt16();
            pluNumberLabel = br.ReadUInt16();             
            br.ReadUInt16();
            pluExtOrigin = br.ReadUInt16();             
            br.ReadByte();
            pluExtFixedWeight = br.ReadUInt32();
            pluItemCode = br.ReadUInt32();             
            pluExtPCS = br.ReadUInt16();
            pluSYmbol = br.ReadByte();           

            pluFixedPrice = 0;
            pluPrice = 0;
            // The price flag decides which output receives the 4-byte price; the other stays 0,
            // mirroring the write side.
            byte b = br.ReadByte();
            if (b == 0)
            {
                pluPrice = br.ReadUInt32();
            }
            else
            {
                pluFixedPrice = br.ReadUInt32();
            }

             br.ReadUInt32();
            pluWeightTare = br.ReadUInt32();
            br.ReadByte();
            pluNumberBarcode = br.ReadUInt16();
            pluExtBar2 = br.ReadUInt16(); 
            pluDateCreate = br.ReadUInt16(); 
            pluDatePack = br.ReadUInt16();         
            pluTimePack = br.ReadByte();
            pluDateLife = br.ReadUInt32();  
            pluTimeLife = br.ReadByte();  
            pluNumberMsg = br.ReadUInt16();
            br.ReadUInt16();
            br.ReadUInt16();
            pluTextNumber = br.ReadByte();


            // Payload length minus the record and the 4-byte key leaves the message bytes; a
            // length of 700 gives 700 - 147 - 4 = 549.
            UInt32 lenMsg = len - sizePluStructure - 4;

            bool readOt2 = false;

            // UInt32 comparison, so this is true for any non-zero remainder.
            if (lenMsg > 0)
            {
                // Only more than 450 bytes means part 1 is full; then exactly 450 bytes are read
                // and the next byte must be its zero terminator.
                if (lenMsg > sizeDirectMessageDynamicPart1)
                {
                    pluTextMessage = Encoding.GetEncoding(1251).GetString(br.ReadBytes(sizeDirectMessageDynamicPart1));
                    if(br.ReadByte()!=0)
                        throw CreateException("CL5000J", "Read plu part1, bad MSG last symbol");
                    // Part 2 exists only when bytes remain beyond part 1 and its terminator; with
                    // 549, since 549 > 451, part 2 is fetched.
                    readOt2= lenMsg>sizeDirectMessageDynamicPart1 + 1;                   
                    

                }
                else
                    pluTextMessage = Encoding.GetEncoding(1251).GetString(br.ReadBytes((int)lenMsg));
                    
            }
            else
                pluTextMessage = "";

            // Trailing ':', checksum and 0x0D of the first reply must be consumed before the part
            // 2 request is written.
            byte[] bb = br.ReadBytes(3);
            if (bb[2] != 0x0D)
            {
                throw CreateException("CL5000J", "Read plu part1, bad last symbol");
            }

            // Part 2 is requested only after the first reply is fully read, since both replies
            // arrive on the same stream.
            if (readOt2)
            {
                pluTextMessage = pluTextMessage+ReadPLUCL5J_Dynamic_Part2(indexPlu);
            }


            // Fixed-width fields come back zero-padded; removing every zero leaves the stored
            // text.
            pluName1 = pluName1.Replace("\0", "");
            pluName2 = pluName2.Replace("\0", "");
            pluTextMessage = pluTextMessage.Replace("\0", "");
            pluStrLogo = pluStrLogo.Replace("\0", "");

        }

        /// <summary>
        /// Splits the message, builds both frames, and sends them one at a time, each followed by
        /// CheckResult, so part 2 is sent only after part 1 is acknowledged.
        /// </summary>
        private void SendPLUCL5J_Dynamic(UInt32 pluDept, UInt32 pluNumber, UInt32 pluType, string pluName1, string pluName2, string pluStrLogo, UInt32 pluGroupCode, UInt32 pluItemCode,
           UInt32 pluFixedPrice, UInt32 pluPrice, UInt32 pluWeightTare, UInt32 pluDatePack, UInt32 pluTimePack, UInt32 pluDateLife, UInt32 pluTimeLife,
           UInt32 pluNumberMsg, string pluTextMessage, UInt32 pluNumberLabel, UInt32 pluNumberBarcode, UInt32 pluDateCreate, UInt32 pluTextNumber, UInt32 pluSYmbol, UInt32 pluExtPCS,
           UInt32 pluExtOrigin, UInt32 pluExtBar2, UInt32 pluExtFixedWeight)
        {


            string part1; string part2;
            // Example: a 1200-character message gives part 1 of 450 characters and part 2 cut from
            // 750 to 600, so characters after the 1050th are not sent. A message of exactly 450
            // characters needs only the first frame.
            bool ot2 = pluTextMessage.Length > sizeDirectMessageDynamicPart1; 
            if (ot2)
            {
                part1 = pluTextMessage.Substring(0,sizeDirectMessageDynamicPart1);
                part2 = pluTextMessage.Substring(sizeDirectMessageDynamicPart1);
                if (part2.Length > sizeDirectMessageDynamicPart2)
                    part2 = part2.Substring(0,sizeDirectMessageDynamicPart2);               
            }
            else
            {
                part1 = pluTextMessage;
                part2 = "";
            }

                byte[] bsPLU;
                byte[] bsPLUOT2;

                // The frames are built before anything is written, so an argument error stops the
                // call before the scale sees any bytes.
                CreatePluDataCL5J_Dynamic(pluDept, pluNumber, pluType, pluName1, pluName2, pluStrLogo, pluGroupCode, pluItemCode,
           pluFixedPrice, pluPrice, pluWeightTare, pluDatePack, pluTimePack, pluDateLife, pluTimeLife,
           pluNumberMsg, part1,part2, pluNumberLabel, pluNumberBarcode, pluDateCreate, pluTextNumber, pluSYmbol, pluExtPCS,
           pluExtOrigin, pluExtBar2, pluExtFixedWeight,
           out bsPLU,out bsPLUOT2);
          

                    stream.Write(bsPLU, 0, bsPLU.Length);
                    CheckResult("Send PLU Dynamic part1");

                    // The same flag that caused the split decides whether the second frame is
                    // sent; it is non-empty exactly when ot2 is true.
                    if (ot2)
                    {
                        stream.Write(bsPLUOT2, 0, bsPLUOT2.Length);
                        CheckResult("Send PLU Dynamic part1");
                    }

         
        }

        /// <summary>
        /// Reads the next 17 bytes after CheckResult has taken the first reply byte, and returns an
        /// exception for the caller to throw. Offset 13 holds the error code and offset 16 must be
        /// 0x0D.
        /// </summary>
        private Exception GetErrNumber(string message)
        {
            BinaryReader br = new BinaryReader(stream);
            byte[] bsres = br.ReadBytes(resultLen);
            byte err = bsres[13];

            if (bsres[16] != 0x0D)
                return CreateException("CL5000J", "Error " + message + " on scale. Bad end symbol. ");


            // The error codes 'Y' and 'X' are reported as Scale.ScaleOutOfMemoryException so
            // callers can tell a full memory apart from other errors.
            if ((err == 'Y') || (err == 'X'))
                return new Scale.ScaleOutOfMemoryException();
            return CreateException("CL5000J","Error " + message + " on scale. Bad result. Err number = " + err.ToString());

        }

        /// <summary>
        /// Reads the 17-byte acknowledgement one byte at a time. A read that throws or hits end of
        /// stream becomes a "Bad length" error carrying the count of bytes already received; for
        /// example, a timeout after 5 bytes ends the message with "Bad length. 5". The first byte
        /// must be 0x47, or the rest is handed to GetErrNumber.
        /// </summary>
        private void CheckResult(string message)
        {
            int i = 0;
            for (int c = 0; c < resultLen; c++)
            {
                // -1 stands for both end of stream and a swallowed read exception, so either one
                // ends the check the same way.
                int r = -1;
                try
                {
                    r = stream.ReadByte();

                }
                catch (Exception)
                { }
                if (r == -1)
                    throw CreateException("CL5000J","Error " + message + " on scale. Bad length. " + i.ToString());

                // Only the first byte is checked for success; the remaining 16 are read and
                // discarded.
                if ((c == 0) && (r != resultOk))
                {
                    throw GetErrNumber(message);
                }

                i++;
            }

        }

        /// <summary>
        /// Sets the scale clock with six single-byte fields, so each value above 255 loses its
        /// upper bits.
        /// </summary>
        public void SendDateTime(uint year, uint month, uint day, uint hour, uint min, uint sec)
        {

            // Only the last two digits of the year are sent; a four-digit year keeps its last two.
            year %= 100;
            byte[] bsPLU;
            {
                MemoryStream ms = new MemoryStream(2 * sizeShopName1 + 4);
                BinaryWriter bw = new BinaryWriter(ms);
                bw.Write((byte)'W');
                bw.Write((byte)'Z');

                bw.Write((UInt32)0);

                bw.Write((byte)0x2C);
                // Six payload bytes: year, month, day, hour, minute, second.
                bw.Write((UInt16)(6));

                bw.Write((byte)':');


                bw.Write((byte)year);
                bw.Write((byte)month);
                bw.Write((byte)day);
                bw.Write((byte)hour);
                bw.Write((byte)min);
                bw.Write((byte)sec);

                bw.Write((byte)':');
                bw.Flush();


                byte[] bs = ms.ToArray();
                byte checkSum = 0;
                for (int i = startAccChecksum; i < bs.Length; i++)
                {
                    checkSum += bs[i];
                }

                bw.Write(checkSum);
                bw.Write((byte)0x0D);
                bw.Flush();

                bsPLU = ms.ToArray();
            }


            stream.Write(bsPLU, 0, bsPLU.Length);
            stream.Flush();

            CheckResult("Send DATE,TIME");

        }

        /// <summary>
        /// Writes a shop record of 130 payload bytes and waits for the acknowledgement.
        /// </summary>
        public void SendShopName(UInt32 shopNumber, string name1, string name2orAddress, string name3telnumber)
        {

            byte[] bsPLU;
            {
                MemoryStream ms = new MemoryStream(2 + sizeShopStructureLen);
                BinaryWriter bw = new BinaryWriter(ms);
                bw.Write((byte)'W');
                bw.Write((byte)'S');

                bw.Write((UInt32)0);

                bw.Write((byte)0x2C);
                bw.Write((UInt16)(sizeShopStructureLen));

                bw.Write((byte)':');


                bw.Write(shopNumber);

                // The wire order is name1, then name3telnumber, then name2orAddress, which differs
                // from the parameter order; each field is fixed width.
                AddStrToWriter(bw, name1, sizeShopName1, true);
                AddStrToWriter(bw, name3telnumber, sizeShopName3, true);
                AddStrToWriter(bw, name2orAddress, sizeShopName2, true);             
              


                bw.Write((byte)':');
                bw.Flush();


                byte[] bs = ms.ToArray();
                byte checkSum = 0;
                for (int i = startAccChecksum; i < bs.Length; i++)
                {
                    checkSum += bs[i];
                }

                bw.Write(checkSum);
                bw.Write((byte)0x0D);
                bw.Flush();

                bsPLU = ms.ToArray();
            }


            stream.Write(bsPLU, 0, bsPLU.Length);
            stream.Flush();

            CheckResult("Send DATE,TIME");

        }

        /// <summary>
        /// Replaces one key of a speedkey table. It reads the whole 144-entry table, changes one
        /// entry and writes all 580 bytes back, so the other keys keep the values the scale
        /// returned.
        /// </summary>
        public void SendSpeedkey(UInt32 SpeedkeyNumber, UInt32 SpeedkeyType, UInt32 keyNumber, UInt32 pluNumber)
        {

            int keySize = countSpeedkey;

                byte[] bsPLU;
                {
                    MemoryStream ms = new MemoryStream(4 + sizeKeyStructure + 4);
                    BinaryWriter bw = new BinaryWriter(ms);
                    // The read request's payload is the two 16-bit identifiers of the table.
                    bw.Write((byte)'R');
                    bw.Write((byte)'K');

                    bw.Write((UInt32)0);

                    bw.Write((byte)0x2C);

                    bw.Write((UInt16)4);
                    bw.Write((byte)':');
                    bw.Write((UInt16)SpeedkeyNumber);
                    bw.Write((UInt16)SpeedkeyType);
                    bw.Write((byte)':');
                    bw.Flush();

                    byte[] bs = ms.ToArray();
                    byte checkSum = 0;
                    for (int i = startAccChecksum; i < bs.Length; i++)
                    {
                        checkSum += bs[i];
                    }
                    bw.Write(checkSum);
                    bw.Write((byte)0x0D);
                    bw.Flush();
                    bsPLU = ms.ToArray();
                }


                stream.Write(bsPLU, 0, bsPLU.Length);
                stream.Flush();

                // Holds the table as read from the scale; it is filled entirely by the reply
                // before one entry changes.
                UInt32[] arr = new UInt32[keySize];

                for (int i = 0; i < keySize; i++)
                    arr[i] = 0;

                BinaryReader br = new BinaryReader(stream);
                byte isOkInput = br.ReadByte();
                // On a 'W' reply, 13 header bytes are skipped and 144 UInt32 entries are read. Any
                // other reply is an error: GetErrNumber drains it and it is thrown, so nothing is
                // written back.
                if (isOkInput == 'W')
                {
                    br.ReadBytes(13);
                    for (int i= 0; i < arr.Length; i++)
                        arr[i] = br.ReadUInt32();

                    br.ReadBytes(3);
                }
                else
                  throw GetErrNumber("Read speedkey");

                // keyNumber is 1-based: key 1 sets arr[0]. A keyNumber of 0 or above 144 throws on
                // the index after the table has been read but before anything is written back.
                arr[keyNumber-1] = pluNumber;

                {
                    MemoryStream ms = new MemoryStream(2*sizeKeyStructure + 4);
                    BinaryWriter bw = new BinaryWriter(ms);
                    bw.Write((byte)'W');
                    bw.Write((byte)'K');

                    bw.Write((UInt32)0);

                    bw.Write((byte)0x2C);
                    // 580 = the two identifiers plus 144 four-byte entries written below.
                    bw.Write((UInt16)(sizeKeyStructure));

                    bw.Write((byte)':');


                    bw.Write((UInt16)SpeedkeyNumber);
                    bw.Write((UInt16)SpeedkeyType);

                    int i = 0;
                    for (i = 0; i < keySize; i++)
                    {
                        bw.Write(arr[i]);
                    }
                 
                    bw.Write((byte)':');
                    bw.Flush();

                    byte[] bs = ms.ToArray();
                    byte checkSum = 0;
                    for (i = startAccChecksum; i < bs.Length; i++)
                    {
                        checkSum += bs[i];
                    }

                    bw.Write(checkSum);
                    bw.Write((byte)0x0D);
                    bw.Flush();

                    bsPLU = ms.ToArray();
                }


                stream.Write(bsPLU, 0, bsPLU.Length);
                stream.Flush();

                // The acknowledgement is checked only for the write frame; the read reply was
                // parsed above.
                CheckResult("Send speedkey");


           
        }

        /// <summary>
        /// Writes six parameters one by one; each SetParam waits for its own acknowledgement, so a
        /// failure leaves the earlier ones already stored.
        /// </summary>
        public void SendSettingsLabelBarcode(UInt32 GlobalLabel, UInt32 GlobalBarcode, bool CLGlobalLabelHasPriority, UInt32 CLLabelLengthInMM, UInt32 CLTotalLabel, bool CLLabelInvert)
        {
            SetParam(paramNumberGlobalLabelHasPriority,(uint)(CLGlobalLabelHasPriority ? 1 : 0));
            // The length is sent multiplied by 8; 40 mm becomes 320.
            SetParam(paramNumberLabelLength, CLLabelLengthInMM * 8);
            SetParam(paramNumberGlobalLabel, GlobalLabel);
            SetParam(paramNumberTotalLabel, CLTotalLabel);
            SetParam(paramNumberGlobalBarcodeNumber, GlobalBarcode);
            // CLLabelInvert true sends 0 and false sends 1.
            SetParam(paramNumberInvertLabel, (uint)(CLLabelInvert ? 0 : 1));
        }

        /// <summary>
        /// Numeric form: a null string selects the 8-byte number-plus-value payload.
        /// </summary>
        public void SetParam(UInt32 paramNumber, UInt32 Value)
        {
            SetParam(paramNumber, Value,null,0);
        }

        /// <summary>
        /// String form with a 23-byte field. A null Value takes the numeric path and sends 0.
        /// </summary>
        public void SetParam(UInt32 paramNumber, string Value)
        {
            SetParam(paramNumber, 0, Value, sizeParamStr);
        }

        /// <summary>
        /// Builds a 'W','P' frame holding the parameter number followed by either a 4-byte value or
        /// a zero-padded string of len bytes.
        /// </summary>
        private void SetParam(UInt32 paramNumber, UInt32 Value, string strValue,UInt32 len)
        {

            // Cuts the string to len - 1 characters so the terminator fits; with len 23 a
            // 30-character text keeps 22 characters.
            if ((strValue != null) && (strValue.Length > len - 1))
                strValue = strValue.Substring(0, (int)len - 1);
            
            byte[] bsPLU;
            {
                MemoryStream ms = new MemoryStream(sizeByteCommandAdd);
                BinaryWriter bw = new BinaryWriter(ms);
                bw.Write((byte)'W');
                bw.Write((byte)'P');

                bw.Write((UInt32)0);

                bw.Write((byte)0x2C);
                // The declared length is 8 for a number, or 4 + 23 = 27 for a string.
                if (strValue == null)
                    bw.Write((UInt16)(sizeSetParamUint));
                else
                    bw.Write((UInt16)(4 + len));

                bw.Write((byte)':');


                bw.Write(paramNumber);

                if (strValue == null)
                    bw.Write(Value);
                else
                    AddStrToWriter(bw, strValue, (int)len, true);

                bw.Write((byte)':');
                bw.Flush();


                byte[] bs = ms.ToArray();
                byte checkSum = 0;
                for (int i = startAccChecksum; i < bs.Length; i++)
                {
                    checkSum += bs[i];
                }

                bw.Write(checkSum);
                bw.Write((byte)0x0D);
                bw.Flush();

                bsPLU = ms.ToArray();
            }


            stream.Write(bsPLU, 0, bsPLU.Length);
            stream.Flush();

            CheckResult("Send PARAM #" + paramNumber);

        }

        /// <summary>
        /// Reads one parameter and returns a boxed UInt32 when the reply payload is 8 bytes,
        /// otherwise a string.
        /// </summary>
        public object GetParam(UInt32 paramNumber)
        {

            byte[] bsPLU;
            {
                MemoryStream ms = new MemoryStream(sizeByteCommandAdd);
                BinaryWriter bw = new BinaryWriter(ms);
                bw.Write((byte)'R');
                bw.Write((byte)'P');

                bw.Write((UInt32)0);

                bw.Write((byte)0x2C);

                bw.Write((UInt16)(4));

                bw.Write((byte)':');


                bw.Write(paramNumber);


                bw.Write((byte)':');
                bw.Flush();


                // Worked checksum for parameter 414 (0x019E): 0x2C + 0x04 + 0x3A + 0x9E + 0x01 +
                // 0x00 + 0x00 + 0x3A = 323, and 323 mod 256 = 67, so the byte is 0x43.
                byte[] bs = ms.ToArray();
                byte checkSum = 0;
                for (int i = startAccChecksum; i < bs.Length; i++)
                {
                    checkSum += bs[i];
                }

                bw.Write(checkSum);
                bw.Write((byte)0x0D);
                bw.Flush();

                bsPLU = ms.ToArray();
            }


            stream.Write(bsPLU, 0, bsPLU.Length);
            stream.Flush();

            BinaryReader br = new BinaryReader(stream);
            byte isOkInput = br.ReadByte();

            // Any first byte other than 'W' is an error, and the rest of that reply is left unread
            // on the stream.
            if (isOkInput != 'W')
                throw CreateException("CL5000J", "Fail read param");


            br.ReadBytes(6);
            UInt16 lenData = br.ReadUInt16();
            // The payload length is the only way to tell the type: exactly 8 means number plus
            // value, anything else a string.
            bool isStrData = lenData != sizeSetParamUint;

            // Skips ':' and the echoed 4-byte parameter number.
            br.ReadByte();
            br.ReadUInt32();
            object retvalue = null;

            if (isStrData)
            {
                // Reads the payload minus the 4-byte parameter number.
                byte[] strData = br.ReadBytes(lenData-4);
                // The string ends at the first zero; if the data contains no zero, the method
                // returns null.
                for (int i = 0; i < strData.Length; i++)
                {
                    if (strData[i] == 0x00)
                    {
                        retvalue = Encoding.GetEncoding(1251).GetString(strData, 0, i);
                        break;
                    }
                }
            }
            else
                retvalue = br.ReadUInt32();

            // Consumes the closing ':', checksum and 0x0D without checking them.
            br.ReadBytes(3);

            return retvalue;
          

        }

        /// <summary>
        /// Requests the scale's current state and overwrites Status; the reply payload must be
        /// exactly 30 bytes.
        /// </summary>
        public void UpdateCurrentState()
        {
            byte[] bsPLU;
            {
                MemoryStream ms = new MemoryStream(sizeByteCommandAdd);
                BinaryWriter bw = new BinaryWriter(ms);
                bw.Write((byte)'R');
                bw.Write((byte)'N');

                bw.Write((UInt32)0);

                bw.Write((byte)0x2C);

                // The request has an empty payload, so the two ':' separators are adjacent.
                bw.Write((UInt16)(0));

                bw.Write((byte)':');


                bw.Write((byte)':');
                bw.Flush();


                byte[] bs = ms.ToArray();
                byte checkSum = 0;
                for (int i = startAccChecksum; i < bs.Length; i++)
                {
                    checkSum += bs[i];
                }

                bw.Write(checkSum);
                bw.Write((byte)0x0D);
                bw.Flush();

                bsPLU = ms.ToArray();
            }


            stream.Write(bsPLU, 0, bsPLU.Length);
            stream.Flush();

            BinaryReader br = new BinaryReader(stream);
            byte isOkInput = br.ReadByte();


            if (isOkInput != 'W')
            {
                throw CreateException("CL5000J", "Fail read status");            
            }

            br.ReadBytes(6);

            // A mismatched length is rejected before any Status field changes, so Status keeps its
            // previous values.
            if (br.ReadUInt16() != sizeReadStatusData)
            {
                throw CreateException("CL5000J", "Fail read status(len)"); 
            }




            // Skips the ':' before the status data.
            br.ReadByte();


            Status.loadFlag = br.ReadByte();
            Status.stableFlag = br.ReadByte();
            Status.tareFlag = br.ReadByte();
            Status.dualRange = br.ReadByte();
            Status.weightUnit = br.ReadByte();
            Status.weightDecimalPoint = br.ReadByte();
            Status.priceDecimalPoint = br.ReadByte();
            Status.reserved = br.ReadByte();
            Status.tare = br.ReadUInt32();
            Status.weight = br.ReadUInt32();
            Status.price = br.ReadUInt32();
            Status.totalPrice = br.ReadUInt32();
            Status.plu = br.ReadUInt32();
            // dep is read as 16 bits, which fills the last two of the 30 payload bytes.
            Status.dep = br.ReadUInt16();
            br.ReadBytes(3);

           

        }

        /// <summary>
        /// Scales a fixed-point integer into decimal text; 12345 with 2 decimal places becomes
        /// 123.45. decimal.ToString uses the current culture, so the separator may not be a dot.
        /// </summary>
        private string floatToString(UInt32 value, UInt32 decimalPoint)
        {
            decimal dvalue = value;

            dvalue /= (decimal)Math.Pow(10, decimalPoint);

            return dvalue.ToString();
        }

       
        /// <summary>
        /// Same scaling as floatToString, returned as double; a weight of 1500 with 3 decimal
        /// places gives 1.5.
        /// </summary>
        private double floatToDouble(UInt32 value, UInt32 decimalPoint)
        {
            decimal dvalue = value;

            dvalue /= (decimal)Math.Pow(10, decimalPoint);

            return (double)dvalue;
        }

        /// <summary>
        /// Refreshes Status from the scale first, so each call sends one status request and returns
        /// the values from that reply.
        /// </summary>
        public void ReadCurrentStatus(out double statusWeight, out String statusPrice, out double statusWeightTare, out bool statusStable, out UInt32 statusDept, out UInt32 statusPlu)
        {
            UpdateCurrentState();

            statusWeight = floatToDouble(Status.weight, Status.weightDecimalPoint);
            statusPrice = floatToString(Status.price, Status.priceDecimalPoint);
            statusWeightTare = floatToDouble(Status.tare, Status.weightDecimalPoint);
            // Only a flag value of exactly 1 counts as stable.
            statusStable = Status.stableFlag==1?true:false;
            statusDept = Status.dep;
            statusPlu = Status.plu;


        }

        /// <summary>
        /// Sends a barcode definition; the text is cut to 30 characters so the 31-byte field always
        /// ends in a zero.
        /// </summary>
        public void SendBarcode(UInt32 barcodeNumber, UInt32 barcodeType, String Value)
        {
            if (Value.Length > 30)
                Value = Value.Substring(0, 30);


            byte[] bsPLU;
            {
                MemoryStream ms = new MemoryStream(46+sizeByteCommandAdd);
                BinaryWriter bw = new BinaryWriter(ms);
                bw.Write((byte)'W');
                bw.Write((byte)'B');

                bw.Write((UInt32)0);

                bw.Write((byte)0x2C);

                // 36 = 4-byte number + 1-byte type + 31-byte text field.
                bw.Write((UInt16)(36));

                bw.Write((byte)':');


                bw.Write(barcodeNumber);
                bw.Write((byte)barcodeType);

                AddStrToWriter(bw, Value, sizeBarcode, true);

                bw.Write((byte)':');
                bw.Flush();


                byte[] bs = ms.ToArray();
                byte checkSum = 0;
                for (int i = startAccChecksum; i < bs.Length; i++)
                {
                    checkSum += bs[i];
                }

                bw.Write(checkSum);
                bw.Write((byte)0x0D);
                bw.Flush();

                bsPLU = ms.ToArray();
            }


            stream.Write(bsPLU, 0, bsPLU.Length);
            stream.Flush();

            CheckResult("Send BARCODE #" + barcodeNumber);
        }


        /// <summary>
        /// Sends a sale message of at most 29 characters in a 30-byte field.
        /// </summary>
        public void SendSaleMessage(UInt32 saleMessageNumber, String Value)
        {
            if (Value.Length > sizeSaleMessage-1)
                Value = Value.Substring(0, sizeSaleMessage-1);


            byte[] bsPLU;
            {
                MemoryStream ms = new MemoryStream(46+sizeByteCommandAdd);
                BinaryWriter bw = new BinaryWriter(ms);
                bw.Write((byte)'W');
                // The second command byte reuses the resultOk constant, 0x47.
                bw.Write((byte)resultOk);

                bw.Write((UInt32)0);

                bw.Write((byte)0x2C);

                // 34 = 4-byte number + 30-byte text field.
                bw.Write((UInt16)(34));

                bw.Write((byte)':');


                bw.Write(saleMessageNumber);

                AddStrToWriter(bw, Value, sizeSaleMessage, true);

                bw.Write((byte)':');
                bw.Flush();


                byte[] bs = ms.ToArray();
                byte checkSum = 0;
                for (int i = startAccChecksum; i < bs.Length; i++)
                {
                    checkSum += bs[i];
                }

                bw.Write(checkSum);
                bw.Write((byte)0x0D);
                bw.Flush();

                bsPLU = ms.ToArray();
            }


            stream.Write(bsPLU, 0, bsPLU.Length);
            stream.Flush();

            CheckResult("Send SALE MESSAGE #" + saleMessageNumber);

        }

        /// <summary>
        /// Sends a scroll message: 4-byte number, four one-byte display settings, an 80-byte text
        /// field and 16 zero bytes.
        /// </summary>
        public void SendScrollMessage(UInt32 scrollMessageNumber, String Value)
        {
            if (Value.Length > sizeScrollMessageText-1)
                Value = Value.Substring(0, sizeScrollMessageText-1);

          

            byte[] bsPLU;
            {
                MemoryStream ms = new MemoryStream(32 + sizeByteCommandAdd + sizeScrollMessage);
                BinaryWriter bw = new BinaryWriter(ms);
                bw.Write((byte)'W');
                bw.Write((byte)'H');

                bw.Write((UInt32)0);

                bw.Write((byte)0x2C);

                bw.Write((UInt16)(4 + sizeScrollMessage));

                bw.Write((byte)':');


                bw.Write(scrollMessageNumber);

                bw.Write((byte)0);//blink time
               
                bw.Write((byte)0);//blink time
                bw.Write((byte)1);//wait time
                bw.Write((byte)0);//step

                AddStrToWriter(bw, Value, sizeScrollMessageText, true);

                // 100 - 80 - 4 = 16 zeros make the payload after the number exactly 100 bytes,
                // matching the declared 104.
                for (int i = 0; i < sizeScrollMessage - sizeScrollMessageText - 4; i++)
                    bw.Write((byte)0);

                bw.Write((byte)':');
                bw.Flush();


                byte[] bs = ms.ToArray();
                byte checkSum = 0;
                for (int i = startAccChecksum; i < bs.Length; i++)
                {
                    checkSum += bs[i];
                }

                bw.Write(checkSum);
                bw.Write((byte)0x0D);
                bw.Flush();

                bsPLU = ms.ToArray();
            }


            stream.Write(bsPLU, 0, bsPLU.Length);
            stream.Flush();

            CheckResult("Send SCROLL MESSAGE #" + scrollMessageNumber);
        }

        /// <summary>
        /// Sends an origin text in a 32-byte field, 36 bytes of payload with the number.
        /// </summary>
        public void SendOrigin(UInt32 originNumber, String Value)
        {
            // The text is cut using sizeBarcode (31), so at most 31 characters go into the 32-byte
            // field and a terminating zero is always written.
            if (Value.Length > sizeBarcode)
                Value = Value.Substring(0, sizeBarcode);
            


            byte[] bsPLU;
            {
                MemoryStream ms = new MemoryStream(sizeOriginText + sizeByteCommandAdd);
                BinaryWriter bw = new BinaryWriter(ms);
                bw.Write((byte)'W');
                bw.Write((byte)'O');

                bw.Write((UInt32)0);

                bw.Write((byte)0x2C);

                bw.Write((UInt16)(4 + sizeOriginText));

                bw.Write((byte)':');


                bw.Write(originNumber);
                AddStrToWriter(bw, Value, sizeOriginText, true);

                bw.Write((byte)':');
                bw.Flush();


                byte[] bs = ms.ToArray();
                byte checkSum = 0;
                for (int i = startAccChecksum; i < bs.Length; i++)
                {
                    checkSum += bs[i];
                }

                bw.Write(checkSum);
                bw.Write((byte)0x0D);
                bw.Flush();

                bsPLU = ms.ToArray();
            }


            stream.Write(bsPLU, 0, bsPLU.Length);
            stream.Flush();

            CheckResult("Send Origin #" + originNumber);
        }

     

        /// <summary>
        /// Sends a label file made of pre-built frames. The file holds a marker string, an Int32
        /// version that must be 1, an Int32 frame count, and for each frame an Int32 length and its
        /// bytes. Frames are written unchanged and each must be acknowledged before the next is
        /// sent.
        /// </summary>
        public void SendLabel(String filename)
        {
             List<byte[]> list;
             try
             {            

                 using (FileStream fs = File.OpenRead(filename))
                 {
                     BinaryReader br = new BinaryReader(fs);

                     // BinaryReader.ReadString expects a length-prefixed string, so the marker
                     // must have been written with BinaryWriter.Write(string).
                     string str = br.ReadString();
                     if (str != "PribeVanLabelFormatCL-J")
                         throw new FileLoadException("Format file is bad.");

                     int ver = br.ReadInt32();
                     if (ver == 1)
                     {
                         int len = br.ReadInt32();

                         list = new List<byte[]>();

                         // All frames are loaded before any is sent, so a truncated file fails
                         // without touching the scale.
                         for (int i=0;i<len;i++)
                         {
                             int la = br.ReadInt32();
                             list.Add(br.ReadBytes(la));
                         }
                     }
                     else
                         throw new FileLoadException("Version file is bad.");



                 }
                 
             
            }
            catch(Exception e)
            {
                // Any read or format error becomes a FileLoadException keeping only the message
                // text.
                throw new FileLoadException(e.Message);
            }

                    // The reply buffer is reused for each frame and cleared byte by byte as it is
                    // refilled.
                    byte[] bs = new byte[resultLen];
                     foreach (byte[] bse in list)
                    {

                        stream.Write(bse, 0, bse.Length);

                        // Each of the 17 reply bytes is read separately and retried while Read
                        // throws, for up to 10 s per byte.
                        for (int i = 0; i < bs.Length; i++)
                        {
                            bs[i] = 0;
                            DateTime s = DateTime.Now;
                            while (true)
                            {
                                try
                                {
                                    stream.Read(bs, i, 1);
                                    break;
                                }
                                catch (Exception e)
                                {
                                    if (DateTime.Now.Subtract(s).TotalMilliseconds > 10000)
                                        throw e;
                                }
                            }
                        }

                        // Only the first byte (0x47) and last byte (0x0D) of the acknowledgement
                        // are checked.
                        if (bs[bs.Length - 1] != 0x0D || bs[0]!=resultOk)
                            throw new Exception("Bad result.");
                        
                    }




        }

        /// <summary>
        /// Sends a PCS text of at most 9 characters in a 10-byte field.
        /// </summary>
        public void SendPCS(UInt32 pcsNumber, String Value)
        {
            if (Value.Length > sizePCSText - 1)
                Value = Value.Substring(0, sizePCSText - 1);


            byte[] bsPLU;
            {
                MemoryStream ms = new MemoryStream(14+sizeByteCommandAdd);
                BinaryWriter bw = new BinaryWriter(ms);
                bw.Write((byte)'W');
                bw.Write((byte)'Y');

                bw.Write((UInt32)0);

                bw.Write((byte)0x2C);

                // 14 = 4-byte number + 10-byte text field.
                bw.Write((UInt16)(sizePCSText + 4));

                bw.Write((byte)':');


                bw.Write(pcsNumber);

                AddStrToWriter(bw, Value, sizePCSText, true);

                bw.Write((byte)':');
                bw.Flush();


                byte[] bs = ms.ToArray();
                byte checkSum = 0;
                for (int i = startAccChecksum; i < bs.Length; i++)
                {
                    checkSum += bs[i];
                }

                bw.Write(checkSum);
                bw.Write((byte)0x0D);
                bw.Flush();

                bsPLU = ms.ToArray();
            }


            stream.Write(bsPLU, 0, bsPLU.Length);
            stream.Flush();

            CheckResult("Send Group #" + pcsNumber);

        }

        /// <summary>
        /// Deletes a PLU by sending 'W','L' with a 6-byte payload of department and number only,
        /// instead of a full record.
        /// </summary>
        public void DeletePlu(UInt32 deptNumber, UInt32 pluNumber)
        {
            byte[] bsPLU;
            {
                MemoryStream ms = new MemoryStream(2 * sizeShopName1 + 4);
                BinaryWriter bw = new BinaryWriter(ms);
                bw.Write((byte)'W');
                bw.Write((byte)'L');

                bw.Write((UInt32)0);

                bw.Write((byte)0x2C);
                // 6 = 16-bit department + 32-bit PLU number.
                bw.Write((UInt16)(6));

                bw.Write((byte)':');


                bw.Write((UInt16)deptNumber);
                bw.Write(pluNumber);

                bw.Write((byte)':');
                bw.Flush();


                byte[] bs = ms.ToArray();
                byte checkSum = 0;
                for (int i = startAccChecksum; i < bs.Length; i++)
                {
                    checkSum += bs[i];
                }

                bw.Write(checkSum);
                bw.Write((byte)0x0D);
                bw.Flush();

                bsPLU = ms.ToArray();
            }


            stream.Write(bsPLU, 0, bsPLU.Length);
            stream.Flush();

            CheckResult("Delete plu #" + deptNumber + ":" + pluNumber);

        }
    }
}
