/*
 * Declares a low-level sender that writes scale commands to a stream. Its SendPLU and SendMSG
 * calls take the complete field set that IScale exposes as plu properties. ReadCurrentStatus
 * returns, through out parameters, the same six values that IScale exposes as status properties.
 * The remaining calls send the shop name, date and time, speed keys and label or barcode settings.
 */
namespace ZenreTix
{
    public interface SenderScaleData
    {
        /// <summary>
        /// The stream that commands are written to and replies are read from; it is set by whoever
        /// owns the connection.
        /// </summary>
        System.IO.Stream stream { get; set; }

        void SendPLU(uint pluDept, uint pluNumber, uint pluType, string pluName1, string pluName2, string pluStrLogo, uint pluGroupCode, uint pluItemCode, uint pluFixedPrice, uint pluPrice, uint pluWeightTare, uint pluDatePack, uint pluTimePack, uint pluDateLife, uint pluTimeLife, uint pluNumberMsg, string pluTextMessage, uint pluNumberLabel, uint pluNumberBarcode, uint pluDateCreate, uint pluTextNumber, uint pluSYmbol, uint pluExtPCS, uint pluExtOrigin, uint pluExtBar2, uint pluExtFixedWeight, uint pluLP16logoNumber);

        void SendMSG(uint pluDept, uint pluNumber, uint pluType, string pluName1, string pluName2, string pluStrLogo, uint pluGroupCode, uint pluItemCode, uint pluFixedPrice, uint pluPrice, uint pluWeightTare, uint pluDatePack, uint pluTimePack, uint pluDateLife, uint pluTimeLife, uint pluNumberMsg, string pluTextMessage, uint pluNumberLabel, uint pluNumberBarcode, uint pluDateCreate, uint pluTextNumber, uint pluSYmbol, uint pluExtPCS, uint pluExtOrigin, uint pluExtBar2, uint pluExtFixedWeight, uint pluLP16logoNumber);

        void ClearPluAndMsg();

        void SendDateTime(uint year, uint month, uint day, uint hour, uint min, uint sec);

        void SendShopName(uint shopNumber, string name1, string name2orAddress, string name3telnumber);

        void SendSpeedkey(uint SpeedkeyNumber, uint SpeedkeyType, uint keyNumber, uint pluNumber);

        void SendSettingsLabelBarcode(uint GlobalLabel, uint GlobalBarcode, bool CLGlobalLabelHasPriority, uint CLLabelLengthInMM, uint CLTotalLabel, bool CLLabelInvert);

        /// <summary>
        /// Returns all six readings in one call instead of through separate properties.
        /// </summary>
        void ReadCurrentStatus(out double statusWeight, out string statusPrice, out double statusWeightTare, out bool statusStable, out uint statusDept, out uint statusPlu);
    }
}
