using System.Runtime.InteropServices;

namespace ZenreTix
{
    [ComVisible(true)]
    public interface IPrintingScale
    {
        /// <summary>
        /// Подключение к весам по TCP/IP
        /// </summary>
        /// <param name="IP">IP адрес весов</param>
        /// <param name="port">номер порта, на котором весы ожидают подключения</param>
        /// <param name="scaleType">тип весов. если 0 - то весы авто определяются</param>
        void ConnectTCP(string IP, int port, int scaleType);
        /// <summary>
        /// Подлючение к весам по последовательному порту
        /// </summary>
        /// <param name="ComPortNumber">Номер COM порта</param>
        /// <param name="baundRate">Скорость порта. Если 0, то устанавливается стоковая скорость для модели весов</param>
        /// <param name="scaleType">тип весов. если 0 - то весы авто определяются</param>
        void ConnectRS(int ComPortNumber, int baundRate, int scaleType);
        
        /// <summary>
        /// Returns the weight or -1.0; on -1.0, read LastErrorCode.
        /// </summary>
        double Update();
        void Disconnect();
        /// <summary>
        /// Returns the cached weight without polling the scale.
        /// </summary>
        double CurrentWeight();
        double CurrentWeightKg();
        string CurrentUnitsOfMeasure();
        bool CurrentStable();
        bool CurrentGross();
        /// <summary>
        /// Reading this property runs the licence helper.
        /// </summary>
        bool IsDemo { get; }
        bool UseDirectMessage { get; set; }
        bool UseCodeNumberInPlu { get; set; }
        int DepartmentNumberForWeightGoods { get; set; }
        int DepartmentNumberForPieceGoods { get; set; }
        /// <summary>
        /// Zero after the last call succeeded; the meanings of the codes are defined in
        /// PrintingScale.
        /// </summary>
        int LastErrorCode { get; }
        string LastErrorMessageRus { get; }
        string LastErrorMessageEng { get; }
        /// <summary>
        /// Protocol equals the scaleType value that would select the detected model.
        /// </summary>
        int Protocol { get; }
        void SetTimeout(int timeout);
        string GetVersion();

        void ClearGoods();
        /// <summary>
        /// Takes XML whose Record elements carry Name, Description, PLU, Code, ShelfLife,
        /// IsWeightGoods and Price attributes.
        /// </summary>
        void UploadGoods(string goodsTable, string packageStatusk);
        /// <summary>
        /// Attributes use the raw field names such as pluNumber and pluPrice and are sent without
        /// any checks.
        /// </summary>
        void UploadGoodsExpanded(string goodsTable, string packageStatus);
    }
}
