/*
 * Drives a label scale over TCP or a COM port by putting one stateful front over a table of
 * per-model sender objects. Open picks the transport from the IP string and hands the resulting
 * stream to every sender in senderScale, and Type picks which sender later calls go to. Each
 * public operation first writes its own negative code into ResultCode and forwards the call to the
 * selected sender. On any failure it closes, waits, reopens and tries again, finally wrapping the
 * last error in a ScaleException that carries that code, while success sets ResultCode to 0. PLU
 * and message data is staged in the pluXxx properties before SendPlu or SendMsg, and status reads
 * land in the statusXxx properties or in a returned status object.
 */
namespace ZenreTix
{
    using System;
    using System.IO;
    using System.IO.Ports;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// Keeps this class hidden from COM clients even if the assembly itself is marked COM-visible.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    class Scale : IScale
    {
        /// <summary>
        /// Senders indexed by Type; InitParam fills four slots and Open gives every slot the same
        /// stream, so the Type in effect at call time decides which protocol talks over that one
        /// connection.
        /// </summary>
        public SenderScaleData[] senderScale;

        /// <summary>
        /// Значения Type, индексы в senderScale
        /// </summary>
        public enum ScaleTypes
        {
            /// <summary>
            /// Only two of the four slots have names here; slot 1 holds a ScaleCL5 and slot 3 a
            /// ScaleCL5J with DynamicMemory set to false, as built in InitParam.
            /// </summary>
            LP16 = 0,
            CL5000J = 2
        }

        /// <summary>
        /// Counts retries after the first attempt, so an operation runs at most four times: if
        /// every try fails, the count goes 1, 2, 3 (each followed by Reopen) and the fourth
        /// failure, count 4, is thrown.
        /// </summary>
        private const uint retry = 3; //Количество попыток при ошибках
        /// <summary>
        /// Milliseconds Reopen waits between closing and opening again, so each retry adds at least
        /// this delay.
        /// </summary>
        private const uint retrySleep = 1000; //Пауза перед повторным подключением при ошибке
        /// <summary>
        /// Shared by all senders after Open; Close clears only this field, and the senders keep
        /// their own reference until the next Open hands them a new one.
        /// </summary>
        Stream stream = null; //Открытый поток
        TcpClient tcp = null;
        SerialPort portRS232 = null;
        /// <summary>
        /// Upper bound in milliseconds for the polling loop in OpenTCP; it has no effect on serial
        /// ports.
        /// </summary>
        private const uint retryConnectTimeout = 6000;  //таймаут подключения

        /// <summary>
        /// Rebuilds the sender table from scratch; ResultCode stays -1 if a sender constructor
        /// throws and becomes 0 otherwise. The new senders have no stream until Open runs.
        /// </summary>
        public void InitParam()
        {
            ResultCode = -1;
            portRS232 = null;
            tcp = null;

            senderScale = new SenderScaleData[4];
            senderScale[0] = new ScaleLP16();
            senderScale[1] = new ScaleCL5();
            senderScale[2] = new ScaleCL5J() { DynamicMemory = true };
            senderScale[3] = new ScaleCL5J() { DynamicMemory = false };

            this.ResultCode = 0;
        }

        /// <summary>
        /// Behaves exactly like the string overload of CL5000J_SetParam, including its retries and
        /// error code -10.
        /// </summary>
        public void CL5000J_SetParamStr(uint n, string value)
        {
            CL5000J_SetParam(n, value);
        }

        /// <summary>
        /// Timeouts are copied into the port or socket only when a connection opens, so SetTimeout
        /// affects the next Open or Reopen, not a connection that is already live.
        /// </summary>
        private int ReadTimeoutRS232 = 500;
        /// <summary>
        /// -1 is SerialPort.InfiniteTimeout, so serial writes wait without a limit.
        /// </summary>
        private int WriteTimeoutRS232 = -1;
        private int ReadTimeoutTCP = 500;
        /// <summary>
        /// Never assigned, so it stays 0, which TcpClient.SendTimeout treats as no time-out.
        /// </summary>
        private int WriteTimeoutTCP;
        /// <summary>
        /// -1 means no type has been chosen; every operation checks for it before indexing
        /// senderScale.
        /// </summary>
        private int typeScale = -1;

        public Scale()
        {
            // Registers the code-pages provider for the whole process so that legacy code pages
            // become available through Encoding.GetEncoding.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            InitParam();
        }

        /// <summary>
        /// Holds either an IP address for TCP or a serial port name starting with COM; Open decides
        /// which by trying to parse it as an address.
        /// </summary>
        public string IP { get; set; }

        /// <summary>
        /// TCP port when IP is an address, or the baud rate when IP names a COM port, because
        /// OpenRS232 passes it as the second SerialPort constructor argument.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Тип весов, задать до открытия весов
        /// </summary>
        public int Type
        {
            get { return typeScale; }
            set
            {
                // Accepts -1 through senderScale.Length - 1, which is 0..3 after InitParam; for
                // example, 4 throws and leaves the old type in place. Because Open gives the
                // stream to every sender, changing Type after Open still reaches the device over
                // the same connection.
                if (value < -1 || value >= senderScale.Length) throw new Exception("Этот тип весов не поддерживается");
                typeScale = value;
            }
        }

        /// <summary>
        /// Для вообще всех операций
        /// </summary>
        /// <param name="timeout"></param>
        public void SetTimeout(int timeout)
        {
            // Zero or negative values are ignored; only the read timeouts change, and only for
            // connections opened afterwards.
            if (timeout > 0)
            {
                this.ReadTimeoutRS232 = timeout;
                this.ReadTimeoutTCP = timeout;
            }
        }

        /// <summary>
        /// Код последней ошибки или 0
        /// </summary>
        public int ResultCode { get; private set; }


        /// <summary>
        /// Текущий вес на весах
        /// </summary>
        public double statusWeight { get; private set; }

        /// <summary>
        /// Текущая цена на весах
        /// </summary>
        public string statusPrice { get; private set; }

        /// <summary>
        /// Текущий вес тары
        /// </summary>
        public double statusWeightTare { get; private set; }

        /// <summary>
        /// Текущая стабильность взвешивания
        /// </summary>
        public bool statusStable { get; private set; }

        /// <summary>
        /// Written only by ReadCurrentStatus, together with the other status properties.
        /// </summary>
        public uint statusDept { get; private set; }
        public uint statusPlu { get; private set; }

        /// <summary>
        /// The pluXxx properties are a staging area: fill them, or reset them with InitData, then
        /// call SendPlu or SendMsg, which pass every one of them to the sender in this order.
        /// </summary>
        public uint pluDept { get; set; }   //NMB_DPT	1
        public uint pluNumber { get; set; }	//NMB_PLU	1
        public uint pluType { get; set; }   //TYPE_PLU	1
        public string pluName1 { get; set; }   //NAME_PLU1	
        public string pluName2 { get; set; }   //NAME_PLU2	
        public string pluStrLogo { get; set; }   //STR_LOGO	
        public uint pluGroupCode { get; set; }   //GROUP_CODE	0
        public uint pluItemCode { get; set; }   //ITEM_CODE	999999
        public uint pluFixedPrice { get; set; }   //FIX_PRICE	0
        public uint pluPrice { get; set; }   //PRICE_PLU	0
        public uint pluWeightTare { get; set; }   //WEIGHT_TARE	0
        public uint pluDatePack { get; set; }  
        public uint pluTimePack { get; set; }  
        public uint pluDateLife { get; set; }  
        public uint pluTimeLife { get; set; }  
        public uint pluNumberMsg { get; set; }  
        public string pluTextMessage { get; set; }
        public uint pluNumberLabel { get; set; }
        public uint pluNumberBarcode { get; set; }
        public uint pluDateCreate { get; set; }
        public uint pluTextNumber { get; set; }
        public uint pluSYmbol { get; set; }
        public uint pluExtPCS { get; set; }
        public uint pluExtOrigin { get; set; }
        public uint pluExtBar2 { get; set; }
        public uint pluExtFixedWeight { get; set; }
        public uint pluLP16logoNumber { get; set; }

        public void Open()
        {
            // Set before any step so that a failure anywhere below is reported as code -2 in the
            // thrown ScaleException.
            ResultCode = -2;
            try
            {
                // Unlike the same check in the operations, this one is wrapped into
                // ScaleException(-2) by the catch below.
                if (typeScale == -1) throw new Exception("Этот тип весов не поддерживается");

                System.Net.IPAddress tmpip;
                // Any text that parses as an address goes to TCP; anything else must be longer
                // than three characters and start with COM in any letter case, such as com3, to be
                // treated as a serial port name.
                if (System.Net.IPAddress.TryParse(IP, out tmpip))
                {
                    OpenTCP();
                }
                else
                {
                    if ((IP.Length > 3) && (IP.ToUpper().Substring(0, 3) == "COM"))
                    {
                        OpenRS232();
                    }
                    else
                    {
                        throw new Exception ("IP is not valid value!"); 
                    }
                }

                // All senders receive the stream, not just the selected one, which is what lets
                // Reopen refresh the connection for whichever sender is in use.
                foreach(var s in senderScale) s.stream = this.stream;

                ResultCode = 0;
            }
            catch (Exception ex)
            {
                // ResultCode is still -2 here because the success assignment was skipped.
                throw new ScaleException(ResultCode, ex);
            }                
        }

        /// <summary>
        /// Runs between retries; any failure, including the ScaleException from Open, is swallowed
        /// so that the retry loop tries the operation again and fails there instead.
        /// </summary>
        private void Reopen()
        {
            // Open sets ResultCode to -2 or 0; the saved value is restored afterwards so the
            // calling operation's code is kept for the exception it may still throw.
            int oldResultCode = this.ResultCode;
            try
            {
                Close();
                Thread.Sleep((int)retrySleep);
                this.Open();
            }
            catch { }
            this.ResultCode = oldResultCode;
        }

        private void OpenRS232()
        {
            // Port becomes the baud rate; all other serial settings stay at the SerialPort
            // defaults.
            this.portRS232 = new System.IO.Ports.SerialPort(this.IP, this.Port);
            this.portRS232.WriteTimeout = WriteTimeoutRS232;
            this.portRS232.ReadTimeout = ReadTimeoutRS232;
            this.portRS232.Open();
            // BaseStream is usable only after the port is opened, hence this order.
            this.stream = portRS232.BaseStream;
        }

        private void OpenTCP()
        {
            //открыть весы
            this.tcp = new TcpClient();
            // The asynchronous connect is used only to bound the wait: the loop below polls it for
            // up to retryConnectTimeout milliseconds.
            IAsyncResult asyncRes = this.tcp.BeginConnect(System.Net.IPAddress.Parse(IP), Port, null, null);
            DateTime dt = DateTime.Now;
            while (!asyncRes.IsCompleted)
            {
                // For example, a host that never answers keeps the loop spinning until 6000 ms
                // have passed; then the client is closed and the TimeoutException reaches Open,
                // which wraps it as -2.
                if (DateTime.Now.Subtract(dt).TotalMilliseconds >= retryConnectTimeout)
                {
                    this.tcp.Close();
                    throw new TimeoutException("Connect timeout.");
                }
                // Sleep(0) only yields the rest of the time slice, so the thread keeps polling
                // without pausing.
                Thread.Sleep(0);
            }
            // EndConnect rethrows a refused or failed connection as an exception, which Open wraps
            // as -2.
            this.tcp.EndConnect(asyncRes);
            this.tcp.ReceiveTimeout = ReadTimeoutTCP;
            this.tcp.SendTimeout = WriteTimeoutTCP;
            // The network stream belongs to the TcpClient and is closed along with it in Close.
            this.stream = this.tcp.GetStream();            
        }

        /// <summary>
        /// Закрыть потоки
        /// </summary>
        public void Close()
        {
            // The senders are not touched here; they keep the old stream reference until Open
            // replaces it.
            this.stream = null;
            if (tcp != null)
            {
                // Each handle is nulled after closing, so a second Close, as Reopen may cause
                // after a failed Open, simply skips it.
                tcp.Close();
                tcp = null;
            }
            if (portRS232 != null)
            {
                portRS232.Close();
                portRS232 = null;
            }
        }

        public void InitData()
        {
            // All numeric fields go to 0 and all strings to empty rather than null; this chained
            // reset must come first, because the next step raises dept, number and type back to 1.
            pluDept = pluNumber = pluType = pluGroupCode = pluItemCode = pluFixedPrice = pluPrice = pluWeightTare = 
            pluDatePack = pluTimePack = pluDateLife = pluTimeLife = pluNumberMsg = 
            pluNumberLabel = pluNumberBarcode = pluDateCreate = pluTextNumber = pluSYmbol = pluExtPCS = pluExtOrigin =
            pluExtBar2 = pluExtFixedWeight = pluLP16logoNumber = 0;
            pluName1 = pluName2 = pluStrLogo = pluTextMessage = "";

            pluDept = pluNumber = pluType = 1;
        }

        /// <summary>
        /// Отправить PLU на весы
        /// </summary>
        public void SendPlu()
        {
            // Code -3 is also what stays in ResultCode if the Type check below throws, since that
            // exception is not wrapped.
            ResultCode = -3;
            if (typeScale == -1) throw new Exception("Этот тип весов не поддерживается");
            // Counts failed attempts; with retry this gives one try plus up to three retries, each
            // preceded by Reopen. Every other operation below repeats this loop.
            int retryCount = 0;
            while (true)
            {
                try
                {
                    senderScale[typeScale].SendPLU(pluDept, pluNumber, pluType, pluName1, pluName2, pluStrLogo, pluGroupCode, pluItemCode, pluFixedPrice,
                                   pluPrice, pluWeightTare, pluDatePack, pluTimePack, pluDateLife, pluTimeLife, pluNumberMsg, pluTextMessage, pluNumberLabel, pluNumberBarcode, pluDateCreate,
                                   pluTextNumber, pluSYmbol, pluExtPCS, pluExtOrigin, pluExtBar2, pluExtFixedWeight, pluLP16logoNumber);
                }
                catch (ScaleOutOfMemoryException ex)
                {
                    // Running out of scale memory does not improve by reconnecting, so this case
                    // skips the retries and reports -18 with the PLU number stored in Data under
                    // "plu".
                    ResultCode = -18;
                    
                    var ex2 = new ScaleException(-18, ex);
                    ex2.Data.Add("plu", this.pluNumber);
                    throw ex2;
                }
                catch (Exception ex)
                {
                    retryCount++;
                    if (retryCount <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    
                    // After the last retry the code is still -3, and the PLU number is attached
                    // the same way as above.
                    var ex2 = new ScaleException(ResultCode, ex);
                    ex2.Data.Add("plu", this.pluNumber);
                    throw ex2;
                }
                // Reached only when the send returned normally.
                break;
            }

            ResultCode = 0;
        }

        /// <summary>
        /// Отправить сообщение на весы
        /// </summary>
        public void SendMsg()
        {
            // Code -4; same loop as SendPlu but without the memory case, and the message content
            // comes from the same staged plu properties.
            ResultCode = -4;
            if (typeScale == -1) throw new Exception("Этот тип весов не поддерживается");
            int retryCount = 0;
            while (true)
            {
                try
                {
                    senderScale[typeScale].SendMSG(pluDept, pluNumber, pluType, pluName1, pluName2, pluStrLogo, pluGroupCode, pluItemCode, pluFixedPrice,
                                           pluPrice, pluWeightTare, pluDatePack, pluTimePack, pluDateLife, pluTimeLife, pluNumberMsg, pluTextMessage, pluNumberLabel, pluNumberBarcode, pluDateCreate,
                                           pluTextNumber, pluSYmbol, pluExtPCS, pluExtOrigin, pluExtBar2, pluExtFixedWeight, pluLP16logoNumber);
                }
                catch (Exception ex)
                {
                    retryCount++;
                    if (retryCount <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(ResultCode, ex);
                }
                break;
            }

            ResultCode = 0;
        }

        /// <summary>
        /// Удалить все PLU и сообщения с весов
        /// </summary>
        public void ClearPluAndMsg()
        {
            // Code -5; the sender's ClearPluAndMsg takes no arguments, so nothing staged is used.
            ResultCode = -5;
            if (typeScale == -1) throw new Exception("Этот тип весов не поддерживается");
            int retryCount = 0;
            while (true)
            {
                try
                {
                    senderScale[typeScale].ClearPluAndMsg();
                }
                catch (Exception ex)
                {
                    retryCount++;
                    if (retryCount <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(ResultCode, ex);
                }
                break;
            }

            ResultCode = 0;
        }

        /// <summary>
        /// Отправить на весы реквизиты магазина
        /// </summary>
        public void SendShopName(uint shopNumber, string name1, string name2orAddress, string name3telnumber)
        {
            // Code -6; the three strings are passed to the sender as given.
            ResultCode = -6;
            if (typeScale == -1) throw new Exception("Этот тип весов не поддерживается");
            int retryCount = 0;
            while (true)
            {
                try
                {
                    senderScale[typeScale].SendShopName(shopNumber, name1, name2orAddress, name3telnumber);
                }
                catch (Exception ex)
                {
                    retryCount++;
                    if (retryCount <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(ResultCode, ex);
                }
                break;
            }

            ResultCode = 0;
        }

        /// <summary>
        /// Отправить на весы дату, время
        /// </summary>
        public void SendDateTime(uint year, uint month, uint day, uint hour, uint min, uint sec)
        {
            // Code -7; no range check happens here, so the values go straight to the sender.
            ResultCode = -7;
            if (typeScale == -1) throw new Exception("Этот тип весов не поддерживается");
            int retryCount = 0;
            while (true)
            {
                try
                {
                    senderScale[typeScale].SendDateTime(year, month, day, hour, min, sec);
                }
                catch (Exception ex)
                {
                    retryCount++;
                    if (retryCount <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(ResultCode, ex);
                }
                break;
            }

            ResultCode = 0;
        }

        public void SendSpeedkey(uint SpeedkeyNumber, uint SpeedkeyType, uint keyNumber, uint pluNum)
        {
            // Code -8.
            ResultCode = -8;
            if (typeScale == -1) throw new Exception("Этот тип весов не поддерживается");
            int retryCount = 0;
            while (true)
            {
                try
                {
                    senderScale[typeScale].SendSpeedkey(SpeedkeyNumber, SpeedkeyType, keyNumber, pluNum);
                }
                catch (Exception ex)
                {
                    retryCount++;
                    if (retryCount <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(ResultCode, ex);
                }
                break;
            }

            ResultCode = 0;
        }

        public void SendSettingsLabelBarcode (uint GlobalLabel, uint GlobalBarcode, bool CLGlobalLabelHasPriority, uint CLLabelLengthInMM, uint CLTotalLabel, bool CLLabelInvert)
        {
            // Code -9; the CL-prefixed arguments are passed to whichever sender is selected, LP16
            // included.
            ResultCode = -9;
            if (typeScale == -1) throw new Exception("Этот тип весов не поддерживается");
            int retryCount = 0;
            while (true)
            {
                try
                {
                    senderScale[typeScale].SendSettingsLabelBarcode(GlobalLabel, GlobalBarcode, CLGlobalLabelHasPriority, CLLabelLengthInMM, CLTotalLabel, CLLabelInvert);
                }
                catch (Exception ex)
                {
                    retryCount++;
                    if (retryCount <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(ResultCode, ex);
                }
                break;
            }

            ResultCode = 0;
        }

        /// <summary>
        /// CL5000J Установить параметр по номеру для ввода. Значение целое
        /// </summary>
        /// <param name="paramNumber"></param>
        /// <param name="Value"></param>
        public void CL5000J_SetParam(uint paramNumber, uint Value)
        {
            // Code -10 is shared by all three CL5000J parameter methods, so the exception code
            // does not tell a get from a set.
            ResultCode = -10;
            if (typeScale == -1) throw new Exception("Этот тип весов не поддерживается");
            int retryCount = 0;
            while (true)
            {
                try
                {
                    // InitParam puts ScaleCL5J senders at indexes 2 and 3; if the selected sender
                    // cannot be cast, the InvalidCastException goes through the same retry path
                    // before it is wrapped.
                    var snd = (ScaleCL5J)(senderScale[typeScale]);
                    snd.SetParam(paramNumber, Value);
                }
                catch (Exception ex)
                {
                    retryCount++;
                    if (retryCount <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(ResultCode, ex);
                }
                break;
            }

            ResultCode = 0;
        }

        /// <summary>
        /// CL5000J Установить параметр по номеру для ввода. Значени строка
        /// </summary>
        /// <param name="paramNumber"></param>
        /// <param name="Value"></param>
        public void CL5000J_SetParam(uint paramNumber, string Value)
        {
            ResultCode = -10;
            if (typeScale == -1) throw new Exception("Этот тип весов не поддерживается");
            int retryCount = 0;
            while (true)
            {
                try
                {
                    var snd = (ScaleCL5J)(senderScale[typeScale]);
                    snd.SetParam(paramNumber, Value);
                }
                catch (Exception ex)
                {
                    retryCount++;
                    if (retryCount <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(ResultCode, ex);
                }
                break;
            }

            ResultCode = 0;
        }

        /// <summary>
        /// CL5000J Получить параметр по номеру. Значение строка
        /// </summary>
        /// <param name="paramNumber"></param>
        public string CL5000J_GetParam(uint paramNumber)
        {
            ResultCode = -10;
            if (typeScale == -1) throw new Exception("Этот тип весов не поддерживается");
            int retryCount = 0;
            // This loop exits only by returning a value or by throwing.
            while (true)
            {
                try
                {
                    var snd = (ScaleCL5J)(senderScale[typeScale]);
                    // Set after the call, so a failed read keeps -10 for the thrown exception.
                    var value = snd.GetParam(paramNumber).ToString();
                    ResultCode = 0;
                    return value;
                }
                catch (Exception ex)
                {
                    retryCount++;
                    if (retryCount <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(ResultCode, ex);
                }
            }            
        }

        /// <summary>
        /// CL5000J Опросить состояние
        /// </summary>
        public ScaleCL5J.StatusInfo CL5000J_ReadStatus()
        {
            // Code -11, the same code ReadCurrentStatus uses.
            ResultCode = -11;
            if (typeScale == -1) throw new Exception("Этот тип весов не поддерживается");
            int retryCount = 0;
            while (true)
            {
                try
                {
                    var snd = (ScaleCL5J)(senderScale[typeScale]);
                    // Refreshes the sender's Status first, so the returned value reflects this
                    // read; ResultCode becomes 0 before the return.
                    snd.UpdateCurrentState();
                    ResultCode = 0;
                    return snd.Status;
                }
                catch (Exception ex)
                {
                    retryCount++;
                    if (retryCount <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(ResultCode, ex);
                }
            }                        
        }

        /// <summary>
        /// CL5000J Удалить PLU в позиции dept:plu
        /// </summary>
        public void CL5000J_DeletePlu(uint dept, uint plu)
        {
            // Code -21.
            ResultCode = -21;
            if (typeScale == -1) throw new Exception("Этот тип весов не поддерживается");

            int retryCount = 0;
            while (true)
            {
                try
                {
                    var snd = (ScaleCL5J)(senderScale[typeScale]);
                    snd.DeletePlu(dept, plu);
                }
                catch (Exception ex)
                {
                    retryCount++;
                    if (retryCount <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(ResultCode, ex);
                }
                break;
            }
            ResultCode = 0;
        }

        /// <summary>
        /// Отправить на весы этикетку
        /// </summary>
        /// <param name="filename"></param>
        public void CL5000J_SendLabel(string filename)
        {
            // Code -19 covers transport failures; -20 is set only for a FileLoadException.
            ResultCode = -19;
            if (typeScale == -1) throw new Exception("Этот тип весов не поддерживается");

            int retryCount = 0;
            while (true)
            {
                try
                {
                    var snd = (ScaleCL5J)(senderScale[typeScale]);
                    snd.SendLabel(filename);
                }
                catch (FileLoadException ex)
                {
                    // A bad label file fails the same way on every try, so it is thrown at once as
                    // -20 without Reopen.
                    ResultCode = -20;
                    throw new ScaleException(ResultCode, ex);
                }
                catch (Exception ex) //Если ошибка FileLoadException, то плохой этикет - нет смысла переоткрывать весы
                {
                    retryCount++;
                    if (retryCount <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(ResultCode, ex);
                }
                break;
            }
            ResultCode = 0;
        }

        /// <summary>
        /// Прочитать состояние весов
        /// </summary>
        public void ReadCurrentStatus()
        {
            ResultCode = -11;
            if (typeScale == -1) throw new Exception("Этот тип весов не поддерживается");
            int retryCount = 0;
            while (true)
            {
                try
                {
                    double weight;
                    string price;
                    double weightTare;
                    bool isStable;
                    uint currDept;
                    uint currPLU;
                    // Results go into locals first and are copied to the status properties only
                    // after the call returns, so a failed read leaves the previous status values
                    // in place.
                    senderScale[typeScale].ReadCurrentStatus(out weight, out price, out weightTare, out isStable, out currDept, out currPLU);

                    this.statusWeight = weight;
                    this.statusPrice = price;
                    this.statusWeightTare = weightTare;
                    this.statusStable = isStable;
                    this.statusDept = currDept;
                    this.statusPlu = currPLU;

                }
                catch (Exception ex)
                {
                    retryCount++;
                    if (retryCount <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(ResultCode, ex);
                }
                break;
            }
            ResultCode = 0;
        }

        /// <summary>
        /// Отправить на весы настройки LP16
        /// </summary>
        public void LP16_SetSettings(uint dept, uint label, uint barcode, uint adjust, bool priceEdit, bool priceEditSave, bool printPluNumber, bool printGroup, bool printDatePack, bool printLife,
                        bool printLabelNumber, bool printTimePack, uint weightAutoPrint)
        {
            // Code -12; InitParam puts the ScaleLP16 sender at index 0, which is the Type this
            // cast expects.
            ResultCode = -12;
            if (typeScale == -1) throw new Exception("Этот тип весов не поддерживается");
            int retryCount = 0;
            while (true)
            {
                try
                {
                    var snd = (ScaleLP16)(senderScale[typeScale]);
                    snd.SetSettings(dept, label, barcode, adjust, priceEdit, priceEditSave, printPluNumber, printGroup, printDatePack, printLife,
                                   printLabelNumber, printTimePack, weightAutoPrint);
                }
                catch (Exception ex)
                {
                    retryCount++;
                    if (retryCount <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(ResultCode, ex);
                }
                break;
            }
            ResultCode = 0;
        }

        /// <summary>
        /// Отправить штрихкод на весы
        /// </summary>
        /// <param name="barcodeNumber"></param>
        /// <param name="barcodeType"></param>
        /// <param name="Value"></param>
        public void CL5000J_SendBarcode(uint barcodeNumber, uint barcodeType, string Value)
        {
            // Code -13; this method and the CL5000J senders after it differ only in their code and
            // in the sender method they call.
            ResultCode = -13;
            if (typeScale == -1) throw new Exception("Этот тип весов не поддерживается");
            int retryCount = 0;
            while (true)
            {
                try
                {
                    var snd = (ScaleCL5J)(senderScale[typeScale]);
                    snd.SendBarcode(barcodeNumber, barcodeType, Value);
                }
                catch (Exception ex)
                {
                    retryCount++;
                    if (retryCount <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(ResultCode, ex);
                }
                break;
            }
            ResultCode = 0;
        }

        /// <summary>
        /// Отправить сообщение на весы
        /// </summary>
        /// <param name="saleMessageNumber"></param>
        /// <param name="Value"></param>
        public void CL5000J_SendSaleMessage(uint saleMessageNumber, string Value)
        {
            // Code -14.
            ResultCode = -14;
            if (typeScale == -1) throw new Exception("Этот тип весов не поддерживается");
            int retryCount = 0;
            while (true)
            {
                try
                {
                    var snd = (ScaleCL5J)(senderScale[typeScale]);
                    snd.SendSaleMessage(saleMessageNumber, Value);
                }
                catch (Exception ex)
                {
                    retryCount++;
                    if (retryCount <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(ResultCode, ex);
                }
                break;
            }
            ResultCode = 0;
        }

        /// <summary>
        /// Отправить бегущую строку на весы
        /// </summary>
        /// <param name="scrollMessageNumber"></param>
        /// <param name="Value"></param>
        public void CL5000J_SendScrollMessage(uint scrollMessageNumber, string Value)
        {
            // Code -15.
            ResultCode = -15;
            if (typeScale == -1) throw new Exception("Этот тип весов не поддерживается");
            int retryCount = 0;
            while (true)
            {
                try
                {
                    var snd = (ScaleCL5J)(senderScale[typeScale]);
                    snd.SendScrollMessage(scrollMessageNumber, Value);
                }
                catch (Exception ex)
                {
                    retryCount++;
                    if (retryCount <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(ResultCode, ex);
                }
                break;
            }
            ResultCode = 0;
        }

        /// <summary>
        /// Отправить строку происхождения на весы
        /// </summary>
        /// <param name="originNumber"></param>
        /// <param name="Value"></param>
        public void CL5000J_SendOrigin(uint originNumber, string Value)
        {
            // Code -16.
            ResultCode = -16;
            if (typeScale == -1) throw new Exception("Этот тип весов не поддерживается");
            int retryCount = 0;
            while (true)
            {
                try
                {
                    var snd = (ScaleCL5J)(senderScale[typeScale]);
                    snd.SendOrigin(originNumber, Value);
                }
                catch (Exception ex)
                {
                    retryCount++;
                    if (retryCount <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(ResultCode, ex);
                }
                break;
            }
            ResultCode = 0;
        }

        /// <summary>
        /// Отправить PCS (для PCS win32 driver в системе)
        /// </summary>
        /// <param name="pcsNumber"></param>
        /// <param name="Value"></param>
        public void CL5000J_SendPCS(uint pcsNumber, string Value)
        {
            // Code -17.
            ResultCode = -17;
            if (typeScale == -1) throw new Exception("Этот тип весов не поддерживается");
            int retryCount = 0;
            while (true)
            {
                try
                {
                    var snd = (ScaleCL5J)(senderScale[typeScale]);
                    snd.SendPCS(pcsNumber, Value);
                }
                catch (Exception ex)
                {
                    retryCount++;
                    if (retryCount <= retry)
                    {
                        Reopen();
                        continue;
                    }
                    throw new ScaleException(ResultCode, ex);
                }
                break;
            }
            ResultCode = 0;
        }

        /// <summary>
        /// Исключение драйвера
        /// </summary>
        public class ScaleException : Exception
        {
            /// <summary>
            /// The operation's negative code, equal to ResultCode at the moment of the throw; the
            /// same number also appears in Message.
            /// </summary>
            public int ErrorNumber { get; private set; }

            public ScaleException(int error, Exception ex)
                : base("Scale driver error, code:" + error.ToString(), ex)
            {
                ErrorNumber = error;
            }

            /// <summary>
            /// Variant without an inner exception; it builds the same message format.
            /// </summary>
            public ScaleException(int error)
                : base("Scale driver error, code:" + error.ToString())
            {
                ErrorNumber = error;
            }
        }

        /// <summary>
        /// Исключение мало памяти
        /// </summary>
        public class ScaleOutOfMemoryException : Exception
        {
            /// <summary>
            /// Carries no data; SendPlu catches it by its type to skip the retries and report -18.
            /// </summary>
            public ScaleOutOfMemoryException() : base() { }
        }
    }
}
