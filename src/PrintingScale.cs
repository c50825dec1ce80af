/*
 * Exposes a printing scale to COM clients: connecting, reading weight and uploading goods from
 * XML, with every error recorded instead of thrown. Each public call clears or sets a last-error
 * code (plus optional format arguments) that LastErrorMessageRus and LastErrorMessageEng turn into
 * text through the errorText table. ConnectTCP must run first, because it configures and opens the
 * scale and may auto-detect its type. Uploads parse XML Record elements and copy each record's
 * fields into the scale object, then send them. An external downloader check, run at connect time
 * and by IsDemo, decides whether weights above 0.1 can be read and whether PLU numbers above 5 can
 * be sent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Xml;
using ZenreTix.Exceptions;
using System.Runtime.InteropServices;

namespace ZenreTix
{
    [ComVisible(true)]
    public class PrintingScale : IPrintingScale {
        /// <summary>
        /// Created once in the constructor and reused across reconnects; every operation goes
        /// through it.
        /// </summary>
        private Scale _scale;
        private int _lastErrorCode;
        /// <summary>
        /// Maps each error code to Russian and English templates. The 501–504 templates and -3
        /// contain {0}/{1} placeholders, which are filled from _errorTextParameters.
        /// </summary>
        private readonly Dictionary<int, ErrorInfo> errorText;
        /// <summary>
        /// Format arguments for the current error, or null; they are set together with
        /// _lastErrorCode so that the message getters stay consistent.
        /// </summary>
        private object[] _errorTextParameters;

        public bool UseDirectMessage { get; set; }
        public bool UseCodeNumberInPlu { get; set; }
        public int DepartmentNumberForWeightGoods { get; set; }
        public int DepartmentNumberForPieceGoods { get; set; }

        /// <summary>
        /// Sets _isDownloaderStartOk. It starts the external downloader with the current
        /// millisecond as the argument and waits for it to exit, and it blocks until the process
        /// ends.
        /// </summary>
        private void InitDownloader()
        {
            //Скачивание прошивщика
            try {
                int d = DateTime.Now.Millisecond;
                var exec = new System.Diagnostics.ProcessStartInfo();
                exec.Arguments = d.ToString();
                exec.CreateNoWindow = true;
                exec.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                exec.FileName = "CasPrintScaleDownloader.exe";
                var proc = System.Diagnostics.Process.Start(exec);
                proc.WaitForExit();

                // The check passes only if the exit code equals the argument squared; for example,
                // argument 12 must return 144. The largest possible value, 999 squared (998001),
                // fits in an int.
                if (proc.ExitCode != d * d) {
                    _isDownloaderStartOk = false;
                    return;
                }

                _isDownloaderStartOk = true;
            }
            catch {
                _isDownloaderStartOk = false;
            }
        }

        public PrintingScale() {
            _scale = new Scale();
            ResetError();

            DepartmentNumberForWeightGoods = 1;
            DepartmentNumberForPieceGoods = 1;

            var error = new Dictionary<int, ErrorInfo>();

            // Code 0 maps to empty text, so the message getters return "" after a successful call.
            error.Add(0, new ErrorInfo("", ""));
            error.Add(999, new ErrorInfo("Неизвестная ошибка", "Unknown error"));
            error.Add(-999, new ErrorInfo("Неизвестная ошибка", "Unknown error"));
            error.Add(401, new ErrorInfo("Не удалось распарсить XML с товарами", "Parse XML failed"));

            error.Add(-1, new ErrorInfo("Не удалось инициировать библиотеку.", "Initialize library failed"));
            error.Add(-2, new ErrorInfo("Не удалось соединиться с весами.", "Connection failed"));
            error.Add(-3, new ErrorInfo("Не удалось отправить товар на весы. Номер плу - {0}.", "Send plu failed. Plu number - {0}."));
            error.Add(-4, new ErrorInfo("Не удалось отправить текст ингредиента на весы.", "Send indirect message failed"));
            error.Add(-5, new ErrorInfo("Не удалось удалить все товары из весов.", "Clear memory failed"));
            error.Add(-6, new ErrorInfo("Не удалось отправить название магазина.", "Send shop name failed"));
            error.Add(-7, new ErrorInfo("Не удалось отправить текущее время и дату.", "Send current datetime failed"));
            error.Add(-8, new ErrorInfo("Не удалось отправить информация о быстрых клавишах.", "Send speedkey failed"));
            error.Add(-9, new ErrorInfo("Не удалось отправить параметры печати этикетки.", "Send settings print lable failed"));
            error.Add(-10, new ErrorInfo("Не удалось отправить или получить спец. настройки на весы CL5000(J).", "Send/recv special settings failed"));
            error.Add(-11, new ErrorInfo("Не удалось прочитать состояние весов.", "Read current state scale failed"));
            error.Add(-12, new ErrorInfo("Не удалось задать настройки весам LP-1.6 или LP-II", "Send settings scale LP1.6 failed"));
            error.Add(-13, new ErrorInfo("Не удалось отправить штрих-код в весы", "Send barcode failed"));
            error.Add(-14, new ErrorInfo("Не удалось отправить рекламные сообщения", "Send 1 failed"));
            error.Add(-15, new ErrorInfo("Не удалось отправить бегущие сообщения", "Send 2 failed"));
            error.Add(-16, new ErrorInfo("Не удалось отправить Страну-производителя", "Send 3 failed"));
            error.Add(-17, new ErrorInfo("Не удалось отправить единицу измерения", "Send 4 failed"));
            error.Add(-18, new ErrorInfo("Нельзя отправить товар, т.к. в весах нет больше памяти", "Send plu failed - scale out of memory"));
            error.Add(-19, new ErrorInfo("Не удалось отправить этикетку в весы", "Send lable failed"));
            error.Add(-20, new ErrorInfo("Не удалось прочитать файл с этикеткой", "Read file with label failed"));
            error.Add(-21, new ErrorInfo("Не удалось удалить товар", "Delete plu failed"));

            error.Add(-88, new ErrorInfo("Не найден ключ защиты", "Protected key not found"));
            // For example, BadCodeException(12345678, 7) formats this as "Plu code(12345678) is
            // bad value. Plu number - 7."
            error.Add(501, new ErrorInfo("Указано недопустимое значение({0}) для кода товара. Номер плу - {1}.", "Plu code({0}) is bad value. Plu number - {1}."));
            error.Add(502, new ErrorInfo("Указано недопустимое значение({0}) для номера товара(плу).", "Plu number({0}) is bad value."));
            error.Add(503, new ErrorInfo("Указано недопустимое значение({0}) для цены товара. Номер плу - {1}.", "Plu price({0}) is bad value. Plu number - {1}."));
            error.Add(504, new ErrorInfo("Указано недопустимое значение({0}) для срока годности товара. Номер плу - {1}.", "Plu shelf life({0}) is bad value. Plu number - {1}."));

            errorText = error;
            
        }

        /// <summary>
        /// Parameters default to null, and the message getters then substitute "&lt;null&gt;" for
        /// each placeholder.
        /// </summary>
        private void SetLastError(int code, object[] errorTextParameters = null) {
            _lastErrorCode = code;
            _errorTextParameters = errorTextParameters;
        }

        private void ResetError() {
            _lastErrorCode = 0;
            _errorTextParameters = null;
        }

        /// <summary>
        /// Every outcome is reported through LastErrorCode: 0 on success, a ScaleException's
        /// number, -2 when auto-detection fails, or -999 otherwise.
        /// </summary>
        public void ConnectTCP(string IP, int port, int scaleType)
        {
            try {
                InitDownloader();

                // _scale is assigned in the constructor, so this closes the existing connection
                // before the address and type are changed.
                if (_scale != null) {
                    DisconnectInner();
                }

                _scale.IP = IP;
                _scale.Port = port;

                // Callers use 1-based types with 0 meaning auto-detect; the scale uses 0-based
                // types. For example, scaleType 2 becomes Type 1.
                if (scaleType > 0) {
                    _scale.Type = scaleType - 1;
                }
                else {
                    _scale.Type = 0;
                }

                _scale.Open();

                // Auto-detect tries types 0 through 3 in turn, skips LP16, and keeps the first
                // type whose status read does not throw.
                if (scaleType == 0) {
                    for (int i = 0; i < 4; ++i) {
                        _scale.Type = i;
                        try {
                            if (_scale.Type == (int)Scale.ScaleTypes.LP16) continue;
                            _scale.ReadCurrentStatus();
                            break;
                        }
                        catch (Scale.ScaleException) {
                            // A failed read on the fourth attempt ends detection with -2 and
                            // returns early, so ResetError below is not reached.
                            if (i >= 3) {
                                SetLastError(-2);
                                return;
                            }
                        }
                    } 
                }
                else {
                    _scale.ReadCurrentStatus();
                }

                ResetError();

            }
            catch (Scale.ScaleException ex) {
                SetLastError(ex.ErrorNumber);
            }
            catch (Exception) {
                SetLastError(-999);
            }
        }

        /// <summary>
        /// The serial port is passed through the TCP path: port 3 at 9600 becomes IP "COM3" and
        /// Port 9600.
        /// </summary>
        public void ConnectRS(int ComPortNumber, int baundRate, int scaleType)
        {
            ConnectTCP("COM" + ComPortNumber, baundRate, scaleType);
        }

        /// <summary>
        /// Returns the fresh weight, or -1.0 with LastErrorCode set when there is no scale, the
        /// read fails or the downloader check blocks the weight.
        /// </summary>
        public double Update() {
            if (_scale == null) {
                SetLastError(-2);
                return -1.0;
            }
            try {
                _scale.ReadCurrentStatus();
                ResetError();
                // Weights up to 0.1 are still returned when the downloader check failed; anything
                // heavier reports -88.
                if (_scale.statusWeight > 0.1 && !_isDownloaderStartOk) {
                    SetLastError(-88);
                    return -1.0;
                }
                return _scale.statusWeight;
            }
            catch (Scale.ScaleException ex) {
                SetLastError(ex.ErrorNumber);
            }
            catch (Exception) {
                SetLastError(-999);
            }
            return -1.0;
        }

        public void DisconnectInner() {
            _scale.Close();
        }
        public void Disconnect() {
            try {
                DisconnectInner();
                ResetError();
            }
            catch (Scale.ScaleException ex) {
                SetLastError(ex.ErrorNumber);
            }
            catch (Exception) {
                SetLastError(-999);
            }
        }

        /// <summary>
        /// Uses the weight cached by the last Update without reading the scale again. It applies
        /// the same 0.1 / -88 gate but never clears an earlier error.
        /// </summary>
        public double CurrentWeight() {

            if (_scale.statusWeight > 0.1 && !_isDownloaderStartOk) {
                SetLastError(-88);
                return -1.0;
            }

            return _scale.statusWeight;
        }

        /// <summary>
        /// Unlike CurrentWeight, this returns the cached weight without the downloader gate.
        /// </summary>
        public double CurrentWeightKg() {
            return _scale.statusWeight;
        }

        public string CurrentUnitsOfMeasure() {
            return "KG"; //В данной версии всегда килограммы
        }

        public bool CurrentStable() {
            return _scale.statusStable;
        }

        public bool CurrentGross() {
            // A tare within ±0.001 counts as zero, so the weight is reported as gross.
            return (_scale.statusWeightTare < 0.001 && _scale.statusWeightTare > -0.001);
        }

        /// <summary>
        /// Set only by InitDownloader. It stays false until ConnectTCP or IsDemo runs the check.
        /// </summary>
        private bool _isDownloaderStartOk = false;
        public bool IsDemo{
            get {
                // Each read of IsDemo launches the downloader again and refreshes the flag.
                InitDownloader();
                return !_isDownloaderStartOk;
            }
        }

        public int LastErrorCode {
            get {
                return _lastErrorCode;
            }
        }
        public string LastErrorMessageRus {
            get {
                if (errorText.ContainsKey(_lastErrorCode)) {
                    // Parameters come either from exceptions (the 501–504 pairs) or from the
                    // single PLU value of a ScaleException.
                    if (_errorTextParameters != null) {
                        return String.Format(errorText[_lastErrorCode].TextRussian, _errorTextParameters);
                    }
                    else {
                        // With no parameters, six "<null>" arguments are passed so that templates
                        // with placeholders still format instead of throwing.
                        return String.Format(errorText[_lastErrorCode].TextRussian,"<null>","<null>","<null>","<null>","<null>","<null>");
                    }
                }
                // Codes missing from errorText, such as the 103 set by ClearGoods, produce this
                // text with the number filled in.
                return String.Format("Неизвестный код ошибки {0}", _lastErrorCode);
            }
        }
        public string LastErrorMessageEng {
            get {
                if (errorText.ContainsKey(_lastErrorCode)) {
                    if (_errorTextParameters != null) { 
                        return String.Format(errorText[_lastErrorCode].TextEnglish, _errorTextParameters);
                    }
                    else {
                        return String.Format(errorText[_lastErrorCode].TextEnglish,"<null>","<null>","<null>","<null>","<null>","<null>");
                    }
                }
                return String.Format("Unknown error code {0}", _lastErrorCode);
            }
        }

        private class ErrorInfo
        {
            public string TextRussian { get; private set; }
            public string TextEnglish { get; private set; }

            public ErrorInfo(string rus, string eng) {
                TextRussian = rus;
                TextEnglish = eng;
            }
        }

        /// <summary>
        /// Reverses the ConnectTCP mapping: Type 1 is reported as protocol 2.
        /// </summary>
        public int Protocol {
            get {
                return _scale.Type + 1;
            }
        }

        public void SetTimeout(int timeout) {
            _scale.SetTimeout(timeout);
        }

        public string GetVersion() {
            return "1.0.1";
        }

        public void ClearGoods() {
            try {
                // CL5000J scales are not cleared; the code is left at 103 and the scale is not
                // contacted.
                if (_scale.Type == (int)Scale.ScaleTypes.CL5000J) {
                    SetLastError(103);
                }
                else {
                    _scale.ClearPluAndMsg();
                    ResetError(); 
                }
            }
            catch (Scale.ScaleException ex) {
                SetLastError(ex.ErrorNumber);
            }
            catch {
                SetLastError(-999);
            }
        }

        /// <summary>
        /// Records are sent one at a time in document order. The first failure stops the loop and
        /// sets the error, and records already sent stay on the scale.
        /// </summary>
        public void UploadGoods(string goodsTable, string packageStatus) {
            try {
                var doc = new XmlDocument();
                // With no resolver, LoadXml does not fetch external entities or DTDs.
                doc.XmlResolver = null;
                doc.LoadXml(goodsTable);
                // Matching on local-name finds Record elements at any depth and in any namespace.
                var records = doc.SelectNodes("//*[local-name() = 'Record']");

                foreach (XmlNode rec in records) {
                    SendRecord(rec);
                }

                // Reached only after every record was sent; an XML document with no Record
                // elements also ends here as success.
                ResetError();
            }
            catch (XmlException) {
                SetLastError(401);
            }
            catch (XmlNodeExtensionException) {
                SetLastError(401);
            }
            catch (Scale.ScaleException ex) {
                // The PLU stored in the exception's Data under "plu", or "none", becomes the only
                // format argument, which fills {0} in the -3 template.
                SetLastError(ex.ErrorNumber, new object[]{ ex.Data.Contains("plu") ? ex.Data["plu"] : "none" });
            }
            catch (UserDataExceptionBase ex) {
                // Covers the range and price exceptions from SendRecord and CheckPluData; each one
                // supplies its own code and (value, PLU) pair.
                SetLastError(ex.GetErrorCode(), ex.GetErrorTextParameters());
            }
            catch {
                SetLastError(-999);
            }
        }

        /// <summary>
        /// Missing attributes fall back to defaults: empty name and description, PLU 1, code 0,
        /// shelf life 0, weight goods and price 0.
        /// </summary>
        private void SendRecord(XmlNode recordXml) {

                string _pluName = recordXml.ReadNodeAttributeStrValue("Name", "");
                string _pluTextMessage = recordXml.ReadNodeAttributeStrValue("Description", "");
                long _pluNumber = recordXml.ReadNodeAttributeLongValue("PLU", 1);
                long _pluItemCode = recordXml.ReadNodeAttributeLongValue("Code", 0);
                long _pluDateLife = recordXml.ReadNodeAttributeLongValue("ShelfLife", 0);
                bool _pluIsWeight = recordXml.ReadNodeAttributeBoolValue("IsWeightGoods", true);
                // Set to -1 so that a price that fails to parse is reported in error 503 as -1.
                decimal _pluPrice = -1;
                try {
                    _pluPrice = recordXml.ReadNodeAttributeDecimalValue("Price", 0);
                }
                catch {
                    // An unparsable price raises XmlNodeExtensionException, which this catch turns
                    // into error 503 instead of 401.
                    throw new BadPriceException(_pluPrice, _pluNumber);
                }

                // The item code replaces the PLU number before validation, so the range check and
                // the message number both use the code.
                if (UseCodeNumberInPlu) {
                    _pluNumber = _pluItemCode;
                }

                // Validation runs before InitData, so an invalid record throws before any scale
                // field is changed.
                CheckPluData(_pluNumber, _pluItemCode, _pluDateLife, _pluPrice);

                _scale.InitData();

                _scale.pluDept = 1;
                _scale.pluType = 1;
                _scale.pluNumber = (uint)_pluNumber;
                _scale.pluItemCode = (uint)_pluItemCode;
                // The price is sent in hundredths, and the cast truncates. For example, 12.345
                // becomes 1234. The upper limit of 9999999 gives 999999900, which fits in a uint.
                _scale.pluPrice = (uint)(_pluPrice * 100);

                // Each name line holds up to 40 characters, or 28 on CL5000J.
                int maxTextLength = 40;
                if (_scale.Type == (int)Scale.ScaleTypes.CL5000J) {
                    maxTextLength = 28;
                }

                if (_pluName.Length < maxTextLength) {
                    _scale.pluName1 = _pluName;
                }
                else {
                    _scale.pluName1 = _pluName.Substring(0, maxTextLength);
                    _scale.pluName2 = _pluName.Substring(maxTextLength);
                    if (_scale.pluName2.Length > maxTextLength) { 
                        _scale.pluName2 = _scale.pluName2.Substring(0, maxTextLength);
                    }
                }
                _scale.pluDateLife = (uint)_pluDateLife;


                //Проверка скачки на защиту
                if (_scale.pluNumber > 5 && !_isDownloaderStartOk) {
                    // PLU numbers above 5 require a successful downloader check. Throwing here,
                    // before SendPlu, leaves this record unsent and ends the upload with -88.
                    throw new Scale.ScaleException(-88);
                }

                // The department and type chosen here replace the placeholders of 1 that were set
                // after InitData.
                if (_pluIsWeight) {
                    _scale.pluDept = (uint)DepartmentNumberForWeightGoods;
                    _scale.pluType = 1;
                }
                else {
                    _scale.pluDept = (uint)DepartmentNumberForPieceGoods;
                    _scale.pluType = 2;
                }

                // In direct mode the description goes inside the PLU record, and no separate
                // message is sent.
                if (UseDirectMessage) {
                    _scale.pluTextMessage = _pluTextMessage;
                    _scale.SendPlu();
                }
                else {
                    // A record without a description is sent with message number 0, so it refers
                    // to no message.
                    if (String.IsNullOrEmpty(_pluTextMessage)) {
                        _scale.pluTextMessage = String.Empty;
                        _scale.pluNumberMsg = 0;
                        _scale.SendPlu();
                    }
                    else {
                        // The PLU is sent first with blank text and a message number equal to its
                        // own number. SendMsg then sends the description under that number.
                        _scale.pluTextMessage = String.Empty;
                        _scale.pluNumberMsg = (uint)_pluNumber;
                        _scale.SendPlu();

                        _scale.pluTextMessage = _pluTextMessage;
                        _scale.SendMsg();
                    }
                }
        }

        /// <summary>
        /// Checks run in order and the first value out of range throws. Valid ranges are 0–9999999
        /// for PLU, code and price, and 0–65534 for shelf life. The last bound keeps the uint casts
        /// in SendRecord within range.
        /// </summary>
        private static void CheckPluData(long plu, long code, long shelfLife, decimal price) {
            if (plu < 0 || plu > 9999999) {
                throw new BadPluNumberException(plu);
            }
            if (code < 0 || code > 9999999) {
                throw new BadCodeException(code, plu);
            }
            if (shelfLife < 0 || shelfLife > 65534) {
                throw new BadShelfLifeException(shelfLife, plu);
            }
            if (price < 0 || price > 9999999) {
                throw new BadPriceException(price, plu);
            }
        }

        /// <summary>
        /// Same flow as UploadGoods, but records pass through SendRecordExpanded, which does not
        /// run the range checks.
        /// </summary>
        public void UploadGoodsExpanded(string goodsTable, string packageStatus) {
            try {
                var doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(goodsTable);
                var records = doc.SelectNodes("//*[local-name() = 'Record']");

                foreach (XmlNode rec in records) {
                    SendRecordExpanded(rec);
                }

                ResetError();
            }
            catch (XmlException) {
                SetLastError(401);
            }
            catch (XmlNodeExtensionException) {
                SetLastError(401);
            }
            catch (Scale.ScaleException ex) {
                SetLastError(ex.ErrorNumber, new object[] { ex.Data.Contains("plu") ? ex.Data["plu"] : "none" });
            }
            catch {
                SetLastError(-999);
            }
        }

        /// <summary>
        /// Copies attributes named like the scale's plu fields straight across, with no range
        /// checks or name splitting. Missing numeric attributes become 0, except department, number
        /// and type, which become 1; missing strings become empty.
        /// </summary>
        private void SendRecordExpanded(XmlNode recordXml) {

            _scale.InitData();

            _scale.pluName1 = recordXml.ReadNodeAttributeStrValue("pluName1");
            _scale.pluName2 = recordXml.ReadNodeAttributeStrValue("pluName2");
            _scale.pluStrLogo = recordXml.ReadNodeAttributeStrValue("pluStrLogo");
            _scale.pluTextMessage = recordXml.ReadNodeAttributeStrValue("pluTextMessage");

            _scale.pluDept = recordXml.ReadNodeAttributeUintValue("pluDept", 1);
            _scale.pluNumber= recordXml.ReadNodeAttributeUintValue("pluNumber", 1);
            _scale.pluType = recordXml.ReadNodeAttributeUintValue("pluType", 1);
            _scale.pluGroupCode = recordXml.ReadNodeAttributeUintValue("pluGroupCode");
            _scale.pluItemCode = recordXml.ReadNodeAttributeUintValue("pluItemCode");
            _scale.pluFixedPrice = recordXml.ReadNodeAttributeUintValue("pluFixedPrice");
            _scale.pluPrice = recordXml.ReadNodeAttributeUintValue("pluPrice");
            _scale.pluWeightTare = recordXml.ReadNodeAttributeUintValue("pluWeightTare");
            _scale.pluDatePack = recordXml.ReadNodeAttributeUintValue("pluDatePack");
            _scale.pluTimePack = recordXml.ReadNodeAttributeUintValue("pluTimePack");
            _scale.pluDateLife = recordXml.ReadNodeAttributeUintValue("pluDateLife");
            _scale.pluTimeLife = recordXml.ReadNodeAttributeUintValue("pluTimeLife");
            _scale.pluNumberMsg = recordXml.ReadNodeAttributeUintValue("pluNumberMsg");
            _scale.pluNumberLabel = recordXml.ReadNodeAttributeUintValue("pluNumberLabel");
            _scale.pluNumberBarcode = recordXml.ReadNodeAttributeUintValue("pluNumberBarcode");
            _scale.pluDateCreate = recordXml.ReadNodeAttributeUintValue("pluDateCreate");
            _scale.pluTextNumber = recordXml.ReadNodeAttributeUintValue("pluTextNumber");
            _scale.pluSYmbol = recordXml.ReadNodeAttributeUintValue("pluSYmbol");
            _scale.pluExtPCS = recordXml.ReadNodeAttributeUintValue("pluExtPCS");
            _scale.pluExtOrigin = recordXml.ReadNodeAttributeUintValue("pluExtOrigin");
            _scale.pluExtBar2 = recordXml.ReadNodeAttributeUintValue("pluExtBar2");
            _scale.pluExtFixedWeight = recordXml.ReadNodeAttributeUintValue("pluExtFixedWeight");
            _scale.pluLP16logoNumber = recordXml.ReadNodeAttributeUintValue("pluLP16logoNumber");
            

            //Проверка скачки на защиту
            if (_scale.pluNumber > 5 && !_isDownloaderStartOk) {
                // The same downloader gate as in SendRecord, applied to the uploaded PLU number.
                throw new Scale.ScaleException(-88);
            }

            if (UseDirectMessage) {
                _scale.SendPlu();
            }
            else {
                // Outside direct mode the PLU is always sent with blank text and then followed by
                // SendMsg, even when the text is empty. The message number comes from pluNumberMsg
                // as given in the XML.
                var text = _scale.pluTextMessage;
                _scale.pluTextMessage = String.Empty;
                _scale.SendPlu();

                _scale.pluTextMessage = text;
                _scale.SendMsg();
            }
        }
    }
}
