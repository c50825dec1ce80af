using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;

namespace ZenreTix
{
    [ComVisible(false)]
    internal class ScaleCL5 : SenderScaleData
    {
        #region Constants

        private const int maxTimeClearPluSecond = 30;               //Интервал в секундах, которое будет пробоваться читать результат выполнения команд 
        private const int clearPluDepartmentCount = 100;            //Количество отделов, 0...99
        private const int codepageScale = 1251;                     //Кодировка для работы с весами
        private const byte byteEndSend = 0x0A;                      //последний байт для отправки
        private const string commandDelAllPluOnDepartment = "C04F12,{0}";//Команда для удаления всех пл у в указанном отделе
        private const int indirectIngredientLength = 255;           //Максимальная длина текста состав: длина пишется двумя hex-цифрами
        #endregion
        #region Индекс контрольной суммы

        private const int messageStartChecksum = 16;
        private const int pluStartChecksum = 18;

        #endregion
        #region Константы команды
        //1 параметр
        private const int sendPluDepartmentNumber = 1;//Номер отдела
        private const char sendPluDepartmentNumberType = 'W';//W=2, L=4, B=1
        //2 параметр
        private const int sendPluNumber = 2;//Номер плю в отделе
        private const char sendPluNumberType = 'L';//W=2, L=4, B=1
        //4 параметр
        private const int sendPluType = 4;//Признак взвешенной продукции (1-взвешенная продукция и 2-товар)
        private const char sendPluTypeType = 'M';//W=2, L=4, B=1
        //10 параметр
        private const int sendPluName1 = 10;//Наименование (шапка) продукции
        private const int sendPluName1len = 40;//Длина параметра
        //30 параметр
        private const int sendPluName2 = 30;//Наименование (шапка) продукции (доп.строка)
        private const int sendPluName2len = 40;//Длина параметра
        //31 параметр
        private const int sendPluName3 = 31;//Наименование (шапка) продукции (доп.строка)
        private const int sendPluName3len = 40;//Длина параметра
        //9 параметр
        private const int sendPluGroupCode = 9;//Номер группы товаров.Если, номер группы = 0, то группа продукции не используется.
        private const char sendPluGroupCodeType = 'W'; //W=2, L=4, B=1
        //80 параметр
        private const int sendPluNumberLabel = 80;//Номер этикетки к товару.
        private const char sendPluNumberLabelType = 'W';//W=2, L=4, B=1
        //55 параметр
        private const int sendPluOrigin = 55;//Номер происхождения продукции для печати
        private const char sendPluOriginType = 'W';//W=2, L=4, B=1
        //100 параметр
        private const int sendPluFixedWeight = 100;//Фиксированный вес, в граммах.Если товар нефасованный, то фиксированный вес равен нулю.
        private const char sendPluFixedWeightType = 'L';//W=2, L=4, B=1
        //11 параметр
        private const int sendPluItemCode = 11;//Код позиции продукции
        private const char sendPluItemCodeType = 'L';//W=2, L=4, B=1
        //14 параметр
        private const int sendPluPCS = 14;//Количество штук продукции
        private const char sendPluPCStype = 'W';//W=2, L=4, B=1
        //15 параметр
        private const int sendPluSymbol = 15;//Признак емкости (0-CTL, 1-BRx, 2-BIO, 3-FOR, 4-PEN)
        private const char sendPluSymbolType = 'B';//W=2, L=4, B=1
        //26 параметр
        private const int sendPluUseFixedPrice = 26;//признак продукции по фиксированной цене (0 - нет, 1 - да)
        private const char sendPluUseFixedPriceType = 'B';//W=2, L=4, B=1
        //6 параметр
        private const int sendPluPrice = 6;//Цена в копейках за килограмм
        private const char sendPluPriceType = 'L';//W=2, L=4, B=1
        //13 параметр
        private const int sendPluTare = 13;//Тара в граммах
        private const char sendPluTareType = 'L';//W=2, L=4, B=1
        //85 параметр
        private const int sendPluBarcode = 85;//Номер образца кода штрихового 1
        private const char sendPluBarcodeType = 'W';//W=2, L=4, B=1
        //86 параметр
        private const int sendPluBarcode2 = 86;//Номер образца кода штрихового 2
        private const char sendPluBarcode2type = 'W';//W=2, L=4, B=1
        //20 параметр
        private const int sendPluDateCreate = 20;//Инкремент к дате этикетки "упакован".
        private const char sendPluDateCreateType = 'W';//W=2, L=4, B=1
        //18 параметр
        private const int sendPluDatePack = 18;//Инкремент к дате этикетки "упаковать до".
        private const char sendPluDatePackType = 'W';//W=2, L=4, B=1
        //19 параметр
        private const int sendPluTimePack = 19;//Инкремент ко времени этикетки "упаковать до".
        private const char sendPluTimePackType = 'B';//W=2, L=4, B=1
        //16 параметр
        private const int sendPluDateLife = 16;//Инкремент к дате ГОДЕН ДО
        private const char sendPluDateLifeType = 'L';//W=2, L=4, B=1
        //17 параметр
        private const int sendPluTimeLife = 17;//Инкремент ко времени ГОДЕН ДО
        private const char sendPluTimeLifeType = 'B';//W=2, L=4, B=1
        //25 параметр
        private const int sendPluNumberMsg = 25;//Номер сообщения для печати
        private const char sendPluNumberMsgType = 'W';//W=2, L=4, B=1
        //90 параметр
        private const int sendPluTextNumber = 90;//номер текстовой сноски
        private const char sendPluTextNumberType = 'B';//W=2, L=4, B=1
        //99 параметр
        private const int sendPluDirectMessage = 99;//Прямое сообщение
        private const int sendPluDirectMessageLen = 300;//Длина в байтах
        ///Размер даты и времени для отправки
        private const int sizeDateTimeData = 30;
        //Количество штрих кодов
        private const int countBarcodeSetting = 9;
        //длина строки для значения
        private const int sizeSettingBarcode = 45;
        //длина строки для значения
        private const int sizeSettingLabel = 21;

        #endregion
        #region Свойства
        /// <summary>
        /// Интерфейс для взаимодействия с компом
        /// </summary>
        public Stream stream { get; set; }
        #endregion
        #region Внешние полномочия

        public void SendPLU(
            uint pluDept,
            uint pluNumber,
            uint pluType,
            string pluName1,
            string pluName2,
            string pluStrLogo,
            uint pluGroupCode,
            uint pluItemCode,
            uint pluFixedPrice,
            uint pluPrice,
            uint pluWeightTare,
            uint pluDatePack,
            uint pluTimePack,
            uint pluDateLife,
            uint pluTimeLife,
            uint pluNumberMsg,
            string pluTextMessage,
            uint pluNumberLabel,
            uint pluNumberBarcode,
            uint pluDateCreate,
            uint pluTextNumber,
            uint pluSYmbol,
            uint pluExtPCS,
            uint pluExtOrigin,
            uint pluExtBar2,
            uint pluExtFixedWeight,
            uint pluLP16logoNumber)
        {
            // pluStrLogo is passed on as the third name line, and the logo number is not passed
            // on.
            SendPLUCL5(
                pluDept,
                pluNumber,
                pluType,
                pluName1,
                pluName2,
                pluStrLogo,
                pluGroupCode,
                pluItemCode,
                pluFixedPrice,
                pluPrice,
                pluWeightTare,
                pluDatePack,
                pluTimePack,
                pluDateLife,
                pluTimeLife,
                pluNumberMsg,
                pluTextMessage,
                pluNumberLabel,
                pluNumberBarcode,
                pluDateCreate,
                pluTextNumber,
                pluSYmbol,
                pluExtPCS,
                pluExtOrigin,
                pluExtBar2,
                pluExtFixedWeight
                );
        }

        public void SendMSG(uint pluDept,
            uint pluNumber,
            uint pluType,
            string pluName1,
            string pluName2,
            string pluStrLogo,
            uint pluGroupCode,
            uint pluItemCode,
            uint pluFixedPrice,
            uint pluPrice,
            uint pluWeightTare,
            uint pluDatePack,
            uint pluTimePack,
            uint pluDateLife,
            uint pluTimeLife,
            uint pluNumberMsg,
            string pluTextMessage,
            uint pluNumberLabel,
            uint pluNumberBarcode,
            uint pluDateCreate,
            uint pluTextNumber,
            uint pluSYmbol,
            uint pluExtPCS,
            uint pluExtOrigin,
            uint pluExtBar2,
            uint pluExtFixedWeight,
            uint pluLP16logoNumber)
        {
            // Only the message number and text are sent, and all other arguments are ignored.
            SendMSGCL5(pluNumberMsg, pluTextMessage);
        }

        /// <summary>
        /// Удаления всех PLU
        /// </summary>
        public void ClearPluAndMsg()
        {
            // Departments 0..99 are cleared one command at a time, with the number in decimal.
            // Each command must be acknowledged before the next department is sent.
            for (int i = 0; i < clearPluDepartmentCount; i++)
            {
                byte[] bs;
                string s;
                using (MemoryStream ms = new MemoryStream())
                {
                    BinaryWriter bw = new BinaryWriter(ms);

                    s = string.Format(commandDelAllPluOnDepartment, i);  //C04F12,номер отдела
                    AddToWriterStr(bw, s);
                    //Последний байт конец отправки
                    bw.Write(byteEndSend);//0A
                    bw.Flush();
                    bs = ms.ToArray();
                }
                //Отправляем на весы
                stream.Write(bs, 0, bs.Length);
                stream.Flush();

                DateTime dt = DateTime.Now;
                // The reply is read again until it comes or 30 seconds have passed since the
                // command. An error reply, or no reply after 30 seconds, is thrown and the
                // remaining departments are not cleared.
                while (true)
                {
                    try
                    {
                        CheckResult("Clear all plu. Error dept: " + i);
                        break;
                    }
                    catch (ScaleCL5Exception ex) when (ex.Message.Contains(" no read result. "))
                    {
                        if (DateTime.Now.Subtract(dt).TotalSeconds >= maxTimeClearPluSecond)
                        {
                            throw;
                        }
                    }
                }
            }
        }

        public ScaleCL5Exception CreateException(string model, string error)
        {
            return new ScaleCL5Exception("PribeVan_DLL_printScale error. Model " + model + ", error: " + error);
        }

        #endregion
        #region CL5000 и JS_S

        /// <summary>
        /// Отправка MSG на весы
        /// </summary>
        /// <param name="msgNumber"></param>
        /// <param name="msgText"></param>
        private void SendMSGCL5(
            uint msgNumber,//номер сообщения
            string msgText)//текст сообщения
        {
            byte[] bs = CreateMsgDataCL5(
                msgNumber,//номер сообщения
                msgText//текст сообщения
                );
            //Отправляем на весы
            stream.Write(bs, 0, bs.Length);
            stream.Flush();

            //Читаем результат весов
            CheckResult("Send MSG");
        }

        /// <summary>
        /// Отправка PLU на весы
        /// </summary>
        /// <param name="pluDept"></param>
        /// <param name="pluNumber"></param>
        /// <param name="pluType"></param>
        /// <param name="pluName1"></param>
        /// <param name="pluName2"></param>
        /// <param name="pluName3"></param>       
        /// <param name="pluGroupCode"></param>
        /// <param name="pluItemCode"></param>
        /// <param name="pluFixedPrice"></param>
        /// <param name="pluPrice"></param>
        /// <param name="pluWeightTare"></param>
        /// <param name="pluDatePack"></param>
        /// <param name="pluTimePack"></param>
        /// <param name="pluDateLife"></param>
        /// <param name="pluTimeLife"></param>
        /// <param name="pluNumberMsg"></param>
        /// <param name="pluTextMessage"></param>
        /// <param name="pluNumberLabel"></param>
        /// <param name="pluNumberBarcode"></param>
        /// <param name="pluDateCreate"></param>
        /// <param name="pluTextNumber"></param>
        /// <param name="pluSYmbol"></param>
        /// <param name="pluExtPCS"></param>
        /// <param name="pluExtOrigin"></param>
        /// <param name="pluExtBar2"></param>
        /// <param name="pluExtFixedWeight"></param>
        private void SendPLUCL5(
            uint pluDept,
            uint pluNumber,
            uint pluType,
            string pluName1,
            string pluName2,
            string pluName3,
            uint pluGroupCode,
            uint pluItemCode,
            uint pluFixedPrice,
            uint pluPrice,
            uint pluWeightTare,
            uint pluDatePack,
            uint pluTimePack,
            uint pluDateLife,
            uint pluTimeLife,
            uint pluNumberMsg,
            string pluTextMessage,
            uint pluNumberLabel,
            uint pluNumberBarcode,
            uint pluDateCreate,
            uint pluTextNumber,
            uint pluSYmbol,
            uint pluExtPCS,
            uint pluExtOrigin,
            uint pluExtBar2,
            uint pluExtFixedWeight)
        {
            byte[] bs = CreatePluDataCL5(
               pluDept,
               pluNumber,
               pluType,
               pluName1,
               pluName2,
               pluName3,
               pluGroupCode,
               pluItemCode,
               pluFixedPrice,
               pluPrice,
               pluWeightTare,
               pluDatePack,
               pluTimePack,
               pluDateLife,
               pluTimeLife,
               pluNumberMsg,
               pluTextMessage,
               pluNumberLabel,
               pluNumberBarcode,
               pluDateCreate,
               pluTextNumber,
               pluSYmbol,
               pluExtPCS,
               pluExtOrigin,
               pluExtBar2,
               pluExtFixedWeight);
            //Отправляем на весы
            stream.Write(bs, 0, bs.Length);
            stream.Flush();

            //Читаем результат весов
            CheckResult("Send PLU");
        }

        /// <summary>
        /// Формирование пакета данных для отправки MSG на весы
        /// </summary>
        /// <param name="msgNumber">Номер MSG сообщения.</param>
        /// <param name="msgText">MSG строка.</param>
        /// <returns></returns>
        private byte[] CreateMsgDataCL5(
            uint msgNumber,
            string msgText)//MSG строка.
        {
            //Проверка на длину текста состав
            if (msgText.Length > indirectIngredientLength)
            {
                msgText = msgText.Substring(0, indirectIngredientLength);
            }

            string s;
            uint stringLength = 0;
            using (MemoryStream ms = new MemoryStream())
            {
                //Заполняем команду
                BinaryWriter bw = new BinaryWriter(ms);

                // This is a placeholder header with a zero length. It is written first so the data
                // lands at its final offset. The header is always 16 bytes ("W30F01," + 4 hex +
                // "L" + 3 hex + ":"), which is why messageStartChecksum is 16. msgNumber must fit
                // in four hex digits (up to 0xFFFF), or the header grows and every offset after it
                // shifts.
                s = string.Format("W30F01,{0}L{1}:", msgNumber.ToString("X4"), stringLength.ToString("X3"));
                AddToWriterStr(bw, s);

                // The length prefix is in characters, written as two hex digits. Code page 1251
                // maps each character to one byte, so characters and bytes agree. Text is cut to
                // 255 characters above, so the prefix stays two digits.
                s = string.Format("D={0}.{1}", msgText.Length.ToString("X2"), msgText);
                AddToWriterStr(bw, s);

                bw.Write(GetBBC(ms.ToArray(), messageStartChecksum));

                // Data length is the total minus the 16-byte header minus the one checksum byte.
                // For example, 40 bytes of "D=…" text plus header and checksum gives 57, and 57 -
                // 17 = 40, sent as "028".
                stringLength = (uint)(ms.Length - 17);
                // The header is rewritten in place over the placeholder. This works only because
                // "X3" keeps it the same width, and the position is then moved back to the end.
                ms.Position = 0;

                s = string.Format("W30F01,{0}L{1}:", msgNumber.ToString("X4"), stringLength.ToString("X3"));
                AddToWriterStr(bw, s);
                ms.Position = ms.Length;

                bw.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Формирование пакета данных для отправки PLU на весы
        /// </summary>
        /// <param name="pluDept"></param>
        /// <param name="pluNumber"></param>
        /// <param name="pluType"></param>
        /// <param name="pluName1"></param>
        /// <param name="pluName2"></param>
        /// <param name="pluName3"></param>
        /// <param name="pluGroupCode"></param>
        /// <param name="pluItemCode"></param>
        /// <param name="pluFixedPrice"></param>
        /// <param name="pluPrice"></param>
        /// <param name="pluWeightTare"></param>
        /// <param name="pluDatePack"></param>
        /// <param name="pluTimePack"></param>
        /// <param name="pluDateLife"></param>
        /// <param name="pluTimeLife"></param>
        /// <param name="pluNumberMsg"></param>
        /// <param name="pluTextMessage"></param>
        /// <param name="pluNumberLabel"></param>
        /// <param name="pluNumberBarcode"></param>
        /// <param name="pluDateCreate"></param>
        /// <param name="pluTextNumber"></param>
        /// <param name="pluSYmbol"></param>
        /// <param name="pluExtPCS"></param>
        /// <param name="pluExtOrigin"></param>
        /// <param name="pluExtBar2"></param>
        /// <param name="pluExtFixedWeight"></param>
        /// <returns></returns>
        private byte[] CreatePluDataCL5(
            uint pluDept,
            uint pluNumber,
            uint pluType,
            string pluName1,
            string pluName2,
            string pluName3,
            uint pluGroupCode,
            uint pluItemCode,
            uint pluFixedPrice,
            uint pluPrice,
            uint pluWeightTare,
            uint pluDatePack,
            uint pluTimePack,
            uint pluDateLife,
            uint pluTimeLife,
            uint pluNumberMsg,
            string pluTextMessage,
            uint pluNumberLabel,
            uint pluNumberBarcode,
            uint pluDateCreate,
            uint pluTextNumber,
            uint pluSYmbol,
            uint pluExtPCS,
            uint pluExtOrigin,
            uint pluExtBar2,
            uint pluExtFixedWeight
            )
        {
            string s;
            uint stringLength = 0;
            using (MemoryStream ms = new MemoryStream())
            {
                //Заполняем команду
                BinaryWriter bw = new BinaryWriter(ms);

                // Same placeholder scheme as for messages. The header is 18 bytes ("W02A" + 5 hex
                // + "," + 2 hex + "L" + 4 hex + ":"), matching pluStartChecksum. pluNumber must
                // fit five hex digits and pluDept two (0..255) to keep that width.
                s = string.Format("W02A{0},{1}L{2}:", pluNumber.ToString("X5"), pluDept.ToString("X2"), stringLength.ToString("X4"));
                AddToWriterStr(bw, s);

                AddToWriterCL5Data(bw, sendPluDepartmentNumber, sendPluDepartmentNumberType, pluDept);

                AddToWriterCL5Data(bw, sendPluNumber, sendPluNumberType, pluNumber);

                AddToWriterCL5Data(bw, sendPluType, sendPluTypeType, pluType);

                AddToWriterCL5DataStr(bw, sendPluName1, pluName1, sendPluName1len);

                AddToWriterCL5DataStr(bw, sendPluName2, pluName2, sendPluName2len);

                AddToWriterCL5DataStr(bw, sendPluName3, pluName3, sendPluName3len);

                AddToWriterCL5Data(bw, sendPluGroupCode, sendPluGroupCodeType, pluGroupCode);

                AddToWriterCL5Data(bw, sendPluNumberLabel, sendPluNumberLabelType, pluNumberLabel);

                AddToWriterCL5Data(bw, sendPluOrigin, sendPluOriginType, pluExtOrigin);

                AddToWriterCL5Data(bw, sendPluFixedWeight, sendPluFixedWeightType, pluExtFixedWeight);

                AddToWriterCL5Data(bw, sendPluItemCode, sendPluItemCodeType, pluItemCode);

                AddToWriterCL5Data(bw, sendPluPCS, sendPluPCStype, pluExtPCS);

                AddToWriterCL5Data(bw, sendPluSymbol, sendPluSymbolType, pluSYmbol);

                // A non-zero fixed price switches the item to fixed-price mode. The same field
                // order then sends that fixed price in the price slot instead of pluPrice. For
                // example, fixed price 0 and price 15000 sends flag 0 with 15000, while fixed
                // price 9900 sends flag 1 with 9900.
                AddToWriterCL5Data(bw, sendPluUseFixedPrice, sendPluUseFixedPriceType, pluFixedPrice == 0 ? (uint)0 : 1);

                AddToWriterCL5Data(bw, sendPluPrice, sendPluPriceType, pluFixedPrice == 0 ? pluPrice : pluFixedPrice);

                AddToWriterCL5Data(bw, sendPluTare, sendPluTareType, pluWeightTare);

                AddToWriterCL5Data(bw, sendPluBarcode, sendPluBarcodeType, pluNumberBarcode);

                AddToWriterCL5Data(bw, sendPluBarcode2, sendPluBarcode2type, pluExtBar2);

                AddToWriterCL5Data(bw, sendPluDateCreate, sendPluDateCreateType, pluDateCreate);

                AddToWriterCL5Data(bw, sendPluDatePack, sendPluDatePackType, pluDatePack);

                AddToWriterCL5Data(bw, sendPluTimePack, sendPluTimePackType, pluTimePack);

                AddToWriterCL5Data(bw, sendPluDateLife, sendPluDateLifeType, pluDateLife);

                AddToWriterCL5Data(bw, sendPluTimeLife, sendPluTimeLifeType, pluTimeLife);

                AddToWriterCL5Data(bw, sendPluNumberMsg, sendPluNumberMsgType, pluNumberMsg);

                AddToWriterCL5Data(bw, sendPluTextNumber, sendPluTextNumberType, pluTextNumber);

                AddToWriterCL5DataStr(bw, sendPluDirectMessage, pluTextMessage, sendPluDirectMessageLen);

                //CS
                bw.Write(GetBBC(ms.ToArray(), pluStartChecksum));

                // Total minus the 18-byte header and the one checksum byte gives the data-segment
                // length written into the header.
                stringLength = (uint)(ms.Length - 19);
                ms.Position = 0;

                s = string.Format("W02A{0},{1}L{2}:", pluNumber.ToString("X5"), pluDept.ToString("X2"), stringLength.ToString("X4"));
                AddToWriterStr(bw, s);
                ms.Position = ms.Length;

                bw.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// XOR of every byte from Position to the end of the array. The callers pass the header
        /// length, so only the data segment is covered and the header is left out.
        /// </summary>
        private byte GetBBC(byte[] bs, int Position)
        {
            byte num = 0;

            for (int i = Position; i < bs.Length; i++)
            {
                num ^= bs[i];
            }
            return num;
        }

        /// <summary>
        /// Добавление данных в сегмент данных посылки
        /// </summary>
        /// <param name="bw"></param>
        /// <param name="number"></param>
        /// <param name="sim"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private uint AddToWriterCL5Data(BinaryWriter bw, uint number, char sim, uint value)
        {
            uint length = 0;

            byte byteSim = (byte)sim;
            // 'M' is sent with one byte, like 'B'. Any other type letter throws before anything is
            // written for this field.
            if (sim == 'W')
            {
                length = 2;
            }
            else if (sim == 'L')
            {
                length = 4;
            }
            else if (sim == 'B')
            {
                length = 1;
            }
            else if (sim == 'M')
            {
                length = 1;
            }
            else
            {
                throw CreateException("CL5000", "Sam durak 2");
            }

            // Field header "F=nn.tt,llll:", where tt is the type letter as a hex ASCII code ('W'
            // gives 57). The binary value follows with no separator.
            string s = string.Format("F={0}.{1},{2}:", number.ToString("X2"), byteSim.ToString("X2"), length.ToString("X4"));
            AddToWriterStr(bw, s);
            //Записываем сами данные
            if (length == 1)
            {
                // BinaryWriter writes little-endian and the casts truncate. A value wider than the
                // field loses its high bytes without any error, so a price above 65535 must never
                // use a 'W' slot.
                bw.Write((byte)value);
            }
            else if (length == 2)
            {
                bw.Write((ushort)value);
            }
            else if (length == 4)
            {
                bw.Write(value);
            }
            else
            {
                throw CreateException("CL5000", "Sam durak 1");
            }

            // Returns only the length of the text header, not of the binary value. The callers
            // ignore it.
            return (uint)s.Length;
        }

        /// <summary>
        /// Добавление строки в сегмент данных посылки
        /// </summary>
        /// <param name="bw"></param>
        /// <param name="number"></param>
        /// <param name="value"></param>
        /// <param name="maxlen"></param>
        /// <returns></returns>
        private uint AddToWriterCL5DataStr(BinaryWriter bw, uint number, string value, uint maxlen)
        {
            byte byteSim = (byte)'S';

            //Проверка на максимально допустимую длину строки, на всякий случай
            if (value.Length > maxlen)
            {
                // Truncation counts characters. Because code page 1251 is single-byte, the length
                // field below also equals the byte count.
                value = value.Substring(0, (int)maxlen);
            }

            string s = string.Format("F={0}.{1},{2}:{3}", number.ToString("X2"), byteSim.ToString("X2"), value.Length.ToString("X4"), value);
            AddToWriterStr(bw, s);
            return (uint)s.Length;
        }

        private void AddToWriterStr(BinaryWriter bw, string value)
        {
            // Every text on the wire goes through code page 1251. A character outside it becomes
            // the encoder's replacement byte, but the byte count still stays one per character.
            byte[] bs = Encoding.GetEncoding(codepageScale).GetBytes(value);
            bw.Write(bs);
        }

        /// <summary>
        /// Вычитываем результат работы
        /// </summary>
        private void CheckResult(string message)
        {
            string reply = "";
            int state = 0;
            bool success = false;
            string errorString = "";
            string hexString = "No init";

            int count = 0;
            while (true)
            {
                int t = -1;
                // A read exception is treated the same as end of stream: t stays -1 and the method
                // throws with the number of bytes read so far.
                try
                {
                    t = this.stream.ReadByte();
                }
                catch { }

                if (t == -1)
                {
                    throw CreateException("CL5000", "Error " + message + " no read result. " + count + "\n\n");
                }

                reply += (char)t;

                // State 0 skips everything up to the first ':'. A newline before ':' therefore
                // does not end the reply.
                if (state == 0)
                {
                    if (t == 0x3A)
                    {
                        state = 1;
                    }
                }
                else if (state == 1)
                {
                    // After ':', an 'E' marks an error. From then on every byte, including the
                    // 'E', is collected into the error text up to the closing newline. A reply
                    // without 'E' returns silently.
                    if (t == 0x45)//Начало ошибки E
                    {
                        hexString = t.ToString() + " - " + count.ToString();
                        success = true;
                    }
                    else if (t == 0x0A)//Конец сообщения
                    {
                        break;
                    }
                }

                if (success)
                {
                    errorString += (char)t;
                }
                count++;
            }

            if (success)
            {
                throw CreateException("CL5000", "Error " + message + ", error:" + errorString + "\n\n" + hexString + "\n\n");
            }
        }

        #endregion
        #region Общие команды

        /// <summary>
        /// Создаем данные посылки для отправки для установки даты и времени
        /// </summary>
        /// <param name="year"></param>
        /// <param name="month"></param>
        /// <param name="day"></param>
        /// <param name="hour"></param>
        /// <param name="min"></param>
        /// <param name="sec"></param>
        public void SendDateTime(
          uint year,
          uint month,
          uint day,
          uint hour,
          uint min,
          uint sec)
        {
            // Only the last two digits of the year are sent, for example 2024 gives 24, which is
            // "18". Every field must be at most 255 to stay two hex digits.
            year = year % 100;
            byte[] bs;
            string s;
            using (MemoryStream ms = new MemoryStream())
            {
                //Заполняем команду
                BinaryWriter bw = new BinaryWriter(ms);

                // Each field "X=hh." is 5 characters, and 6 fields make 30, which is
                // sizeDateTimeData ("1E"). The header "W45F01,00L1E:" is 13 characters, so the
                // checksum starts at s.Length - 30.
                s = string.Format(
                    "W45F01,00L{6}:Y={0}.M={1}.D={2}.h={3}.m={4}.s={5}.",
                    year.ToString("X2"),
                    month.ToString("X2"),
                    day.ToString("X2"),
                    hour.ToString("X2"),
                    min.ToString("X2"),
                    sec.ToString("X2"),
                    sizeDateTimeData.ToString("X2"));
                AddToWriterStr(bw, s);

                bw.Write(GetBBC(ms.ToArray(), s.Length - sizeDateTimeData));

                bw.Flush();
                bs = ms.ToArray();
            }
            //Отправляем на весы
            stream.Write(bs, 0, bs.Length);
            stream.Flush();

            //Читаем результат весов
            CheckResult("Send datetime");
        }

        /// <summary>
        /// Отправляем шапку чека
        /// </summary>
        /// <param name="shopNumber"></param>
        /// <param name="name1"></param>
        /// <param name="name2orAddress"></param>
        /// <param name="name3telnumber"></param>
        public void SendShopName(
                uint shopNumber,
                string name1,
                string name2orAddress,
                string name3telnumber
            )
        {
            byte[] bs;
            string s;
            using (MemoryStream ms = new MemoryStream())
            {
                //Заполняем команду
                BinaryWriter bw = new BinaryWriter(ms);
                // Lengths are character counts in two hex digits, so each line must be at most 255
                // characters. The order on the wire is name, phone, then address.
                string dataValue = string.Format(
                    "P={0}.{1}T={2}.{3}S={4}.{5}",
                        name1.Length.ToString("X2"),
                        name1,
                        name3telnumber.Length.ToString("X2"),
                        name3telnumber,
                        name2orAddress.Length.ToString("X2"),
                        name2orAddress
                    );

                s = string.Format("W32F01,{0}L{1}:{2}", shopNumber.ToString("X3"), dataValue.Length.ToString("X4"), dataValue);
                AddToWriterStr(bw, s);

                // The checksum covers only dataValue, starting right after the header. shopNumber
                // must fit three hex digits to keep the header shape.
                bw.Write(GetBBC(ms.ToArray(), s.Length - dataValue.Length));

                bw.Flush();
                bs = ms.ToArray();
            }
            //Отправляем на весы
            stream.Write(bs, 0, bs.Length);
            stream.Flush();

            //Читаем результат весов
            CheckResult("Send shopname");
        }

        /// <summary>
        /// Устанавливаем клавишу 
        /// </summary>
        /// <param name="SpeedkeyNumber"></param>
        /// <param name="SpeedkeyType"></param>
        /// <param name="keyNumber"></param>
        /// <param name="pluNumber"></param>
        public void SendSpeedkey(
            uint SpeedkeyNumber,
            uint SpeedkeyType,
            uint keyNumber,
            uint pluNumber
            )
        {
            byte[] bs;
            string s;
            using (MemoryStream ms = new MemoryStream())
            {
                //Заполняем команду
                BinaryWriter bw = new BinaryWriter(ms);

                // SpeedkeyType and 4 + SpeedkeyNumber are written in decimal, not hex. For
                // example, type 1 and number 0 give "W04F0114,". Only single digits keep the
                // command shape.
                s = string.Format("W04F0{0}1{1},{2}L04:", SpeedkeyType, 4 + SpeedkeyNumber, keyNumber.ToString("X3"));
                AddToWriterStr(bw, s);


                // The PLU number goes as 4 little-endian bytes, which matches the "L04" length.
                // The checksum starts after the text header and so covers just these 4 bytes.
                bw.Write(pluNumber);

                bw.Write(GetBBC(ms.ToArray(), s.Length));

                bw.Flush();
                bs = ms.ToArray();
            }
            //Отправляем на весы
            stream.Write(bs, 0, bs.Length);
            stream.Flush();

            //Читаем результат весов
            CheckResult("Send speedkey");
        }

        /// <summary>
        /// Отправка вида этикетки и штриход кода
        /// </summary>
        public void SendSettingsLabelBarcode(
            uint GlobalLabel,
            uint GlobalBarcode,
            bool CLGlobalLabelHasPriority,
            uint CLLabelLengthInMM,
            uint CLTotalLabel,
            bool CLLabelInvert
            )
        {
            byte[] bs;
            string s;
            using (MemoryStream ms = new MemoryStream())
            {
                //Заполняем команду
                BinaryWriter bw = new BinaryWriter(ms);

                // The payload "U=hh.a=hhh.c=hhh.S=h." is exactly 21 characters, which is
                // sizeSettingLabel. The widths below must stay as they are, or the declared length
                // no longer matches.
                s = string.Format("W45F06,00L{0}:", sizeSettingLabel.ToString("X2"));
                AddToWriterStr(bw, s);

                AddToWriterStr(bw, "U=");
                int CLInt = 0;
                if (CLGlobalLabelHasPriority)
                {
                    CLInt = 1;
                }
                AddToWriterStr(bw, CLInt.ToString("X2"));
                AddToWriterStr(bw, ".a=");
                // A label number or total above 0xFFF no longer fits in three hex digits, and the
                // payload would then exceed the declared 21.
                AddToWriterStr(bw, GlobalLabel.ToString("X3"));
                AddToWriterStr(bw, ".c=");
                AddToWriterStr(bw, CLTotalLabel.ToString("X3"));

                AddToWriterStr(bw, ".S=");
                CLInt = 0;
                if (CLLabelInvert)
                {
                    CLInt = 1;
                }
                AddToWriterStr(bw, CLInt.ToString("X1"));

                AddToWriterStr(bw, ".");

                bw.Write(GetBBC(ms.ToArray(), s.Length));

                bw.Flush();
                bs = ms.ToArray();
            }
            //Отправляем на весы
            stream.Write(bs, 0, bs.Length);
            stream.Flush();

            //Читаем результат весов
            CheckResult("Send label settings");

            // Barcode settings are sent only after the label settings were acknowledged. An error
            // on the first command throws before this one runs.
            using (MemoryStream ms = new MemoryStream())
            {
                //Заполняем команду
                BinaryWriter bw = new BinaryWriter(ms);

                // Nine entries "a=hh." through "i=hh." at 5 characters each make 45, which is
                // sizeSettingBarcode. All nine get the same GlobalBarcode value.
                s = string.Format("W45F07,00L{0}:", sizeSettingBarcode.ToString("X2"));
                AddToWriterStr(bw, s);

                //Проходим все штрих коды
                for (int i = 0; i < countBarcodeSetting; i++)
                {
                    uint c = (uint)'a';
                    c = c + (uint)i;

                    AddToWriterStr(bw, ((char)c).ToString() + "=");

                    AddToWriterStr(bw, GlobalBarcode.ToString("X2"));

                    AddToWriterStr(bw, ".");
                }
                bw.Write(GetBBC(ms.ToArray(), s.Length));

                bw.Flush();
                bs = ms.ToArray();
            }
            //Отправляем на весы
            stream.Write(bs, 0, bs.Length);
            stream.Flush();

            //Читаем результат весов
            CheckResult("Send barcode settings");
        }

        #endregion
        #region работа со считыванием состояния весов

        /// <summary>
        /// Запрос чтения текущего состояния весов
        /// </summary>
        /// <param name="statusWeight"></param>
        /// <param name="statusPrice"></param>
        /// <param name="statusWeightTare"></param>
        /// <param name="statusStable"></param>
        /// <param name="statusDept"></param>
        /// <param name="statusPlu"></param>
        public void ReadCurrentStatus(
            out double statusWeight,
            out string statusPrice,
            out double statusWeightTare,
            out bool statusStable,
            out uint statusDept,
            out uint statusPlu)
        {
            byte[] bs;
            string s;
            using (MemoryStream ms = new MemoryStream())
            {
                //Заполняем команду
                BinaryWriter bw = new BinaryWriter(ms);

                s = string.Format("I60A60");
                AddToWriterStr(bw, s);

                //Последний байт конец отправки
                bw.Write(byteEndSend);//0A
                bw.Flush();
                bs = ms.ToArray();
            }
            //Отправляем на весы
            stream.Write(bs, 0, bs.Length);
            stream.Flush();

            BinaryReader br = new BinaryReader(this.stream);

            //Прочитываем первые 5 байт
            if (Encoding.ASCII.GetString(br.ReadBytes(5)) != "I60:L")
            {
                throw CreateException("CL5000", "Error get status 1");
            }

            //Читсаем длину данных
            s = "";//
            byte t = br.ReadByte();
            while (t != ',')
            {
                s += (char)t;
                t = br.ReadByte();
            }
            // The length is hex, so for example "1A" means 26 data bytes. An empty or non-hex
            // value throws here.
            int dataLen = int.Parse(s, System.Globalization.NumberStyles.AllowHexSpecifier);

            int weight = 0;
            int price = 0;
            int weightTare = 0;
            int stable = 0;
            int dept = 0;
            int plu = 0;

            int divDec = 0;
            int divPrice = 0;

            int bytesRead = 0;
            while (bytesRead < dataLen)
            {
                byte cCode = br.ReadByte();
                bytesRead++;

                // Each known code is followed by a format byte, decimal digits and '.', and
                // ReadInt counts those bytes. An unknown code consumes only its own byte, so its
                // payload is read as further codes.
                switch ((char)cCode)
                {
                    case 'W'://Вес
                        weight = ReadInt(br, ref bytesRead);
                        break;
                    case 'P'://Цена
                        price = ReadInt(br, ref bytesRead);
                        break;
                    case 'T'://Тара
                        // Tare has one extra byte before the format byte. It is skipped and
                        // counted so that bytesRead stays in step with dataLen.
                        br.ReadByte();
                        bytesRead++;
                        weightTare = ReadInt(br, ref bytesRead);
                        break;
                    case 'S'://Стабильный
                        stable = ReadInt(br, ref bytesRead);
                        break;
                    case 'D'://Номер отдела
                        dept = ReadInt(br, ref bytesRead);
                        break;
                    case 'N'://номер PLU
                        plu = ReadInt(br, ref bytesRead);
                        break;
                    case 'w':
                        divDec = ReadInt(br, ref bytesRead);
                        break;
                    case 'p':
                        divPrice = ReadInt(br, ref bytesRead);
                        break;
                }
            }
            // The trailing checksum byte is consumed so the next reply starts on a fresh frame.
            // Its value is not used.
            br.ReadByte();//контрольная сумма
            // 'w' gives the decimal places for weight and tare, and 'p' gives them for price. For
            // example, weight 1234 with w=3 gives 1.234. Without these codes both stay 0 and
            // values pass through as integers.
            statusWeight = floatToDouble(weight, (uint)divDec);
            statusPrice = floatToString(price, (uint)divPrice);
            statusWeightTare = floatToDouble(weightTare, (uint)divDec);
            // Only the value 1 counts as stable, and any other number reads as not stable.
            statusStable = stable == 1 ? true : false;
            statusDept = (uint)dept;
            statusPlu = (uint)plu;
        }

        /// <summary>
        /// Считываем число
        /// </summary>
        /// <param name="br"></param>
        /// <param name="bytesRead"></param>
        /// <returns></returns>
        private int ReadInt(BinaryReader br, ref int bytesRead)
        {
            string result = "";
            // Skips the format byte, then collects ASCII digits up to '.'. A value that is not
            // decimal, or is empty, throws in int.Parse.
            br.ReadByte();//формат данных
            bytesRead++;
            while (true)
            {
                byte t = br.ReadByte();
                bytesRead++;
                if (t == '.')
                {
                    break;
                }
                result += (char)t;
            }
            return int.Parse(result);
        }

        /// <summary>
        /// Конвертация целого числа в строку с указанной точностью
        /// </summary>
        /// <param name="value">Значение</param>
        /// <param name="decimalPoint">Количество знаков после запятой</param>
        /// <returns>Десятичное или целое значение в строку</returns>
        private string floatToString(int value, uint decimalPoint)
        {
            if (decimalPoint == 0)
            {
                return value.ToString();
            }
            // Division is done in decimal, so 1234 / 10^3 is exactly 1.234 before any conversion.
            decimal result = value;
            result = result / (decimal)Math.Pow(10, decimalPoint);
            // ToString uses the current culture, so the decimal separator may be ',' or '.'
            // depending on the machine.
            return result.ToString();
        }

        /// <summary>
        /// Привести число к десятичной дроби с указанной точность
        /// </summary>
        /// <param name="value">Значение</param>
        /// <param name="decimalPoint">Количество знаков после запятой</param>
        /// <returns>Десятичное значение</returns>
        private double floatToDouble(int value, uint decimalPoint)
        {
            if (decimalPoint == 0)
            {
                return value;
            }
            decimal result = value;
            result = result / (decimal)Math.Pow(10, decimalPoint);
            return (double)result;
        }

        #endregion
        #region обработка ошибок

        /// <summary>
        /// Every scale error in this class is thrown as this type, built by CreateException with
        /// the model name and the error text.
        /// </summary>
        public class ScaleCL5Exception : Exception
        {
            public ScaleCL5Exception(string error)
                : base(error)
            { }

            public ScaleCL5Exception(string error, Exception inner)
                : base(error, inner)
            { }
        }

        #endregion
    }
}
