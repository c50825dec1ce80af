/*
 * Declares the scale driver that PrintingScale works through. A connection is set up by assigning
 * IP, Port and Type and then calling Open. Status is read with ReadCurrentStatus, whose results
 * PrintingScale then takes from the status properties. Uploading a record takes three steps:
 * InitData first, then the plu properties are filled, then SendPlu and, where needed, SendMsg push
 * them to the scale.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace ZenreTix
{
    [ComVisible(false)]
    internal interface IScale
    {
        #region АДРЕСС ВЕСОВ

        /// <summary>
        /// IP весов
        /// </summary>
        string IP { get; set; }

        /// <summary>
        /// Сетевой порт весов
        /// </summary>
        int Port { get; set; }

        /// <summary>
        /// Тип весов. Смотрите класс ScaleTypes
        /// </summary>
        int Type { get; set; }

        void SetTimeout(int timeout);

        /// <summary>
        /// ConnectTCP calls Open after assigning IP, Port and Type, and calls Close before changing
        /// them.
        /// </summary>
        void Open();
        void Close();

        #endregion

        #region ОПЕРАЦИИ
        /// <summary>
        /// PrintingScale calls this before filling the plu properties for each record, so that
        /// values from the previous record do not carry over.
        /// </summary>
        void InitData();
        void SendPlu();
        void SendMsg();
        void ClearPluAndMsg();
        void ReadCurrentStatus();
        #endregion
        #region дополнительные, по необходимости
        /// <summary>
        /// PrintingScale reads these only after a ReadCurrentStatus call. CurrentWeight,
        /// CurrentStable and CurrentGross return whatever the last successful read left.
        /// </summary>
        double statusWeight { get; }
        string statusPrice { get; }
        double statusWeightTare { get; }
        bool statusStable { get; }
        uint statusDept { get; }
        uint statusPlu { get; }
        #endregion
        #region РЕЗУЛЬТАТ ВЫПОЛНЕНИЯ ДЕЙСТВИЙ



        int ResultCode { get; }
        #endregion
        #region дополнительные, по необходимости
        /// <summary>
        /// The field set for one record. SendPlu and SendMsg send whatever values these hold at the
        /// time of the call.
        /// </summary>
        uint pluDept { get; set; }
        uint pluNumber { get; set; }
        uint pluType { get; set; }
        string pluName1 { get; set; }
        string pluName2 { get; set; }
        string pluStrLogo { get; set; }
        uint pluGroupCode { get; set; }
        uint pluItemCode { get; set; }
        uint pluFixedPrice { get; set; }
        uint pluPrice { get; set; }
        uint pluWeightTare { get; set; }
        uint pluDatePack { get; set; }
        uint pluTimePack { get; set; }
        uint pluDateLife { get; set; }
        uint pluTimeLife { get; set; }
        uint pluNumberMsg { get; set; }
        string pluTextMessage { get; set; }
        uint pluNumberLabel { get; set; }
        uint pluNumberBarcode { get; set; }
        uint pluDateCreate { get; set; }
        uint pluTextNumber { get; set; }
        uint pluSYmbol { get; set; }
        uint pluExtPCS { get; set; }
        uint pluExtOrigin { get; set; }
        uint pluExtBar2 { get; set; }
        uint pluExtFixedWeight { get; set; }
        uint pluLP16logoNumber { get; set; }
        #endregion
    }
}
