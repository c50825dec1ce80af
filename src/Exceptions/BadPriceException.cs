/*
 * Carries a rejected price with its PLU number as error 503. CheckPluData raises it for prices
 * outside 0..9999999, and SendRecord raises it with -1 when the price cannot be parsed.
 */
namespace ZenreTix.Exceptions {
    class BadPriceException : UserDataExceptionBase {
        private decimal _price;
        private long _plu;
        public BadPriceException(decimal price, long plu) {
            _price = price;
            _plu = plu;
        }
        public override int GetErrorCode() {
            return 503;
        }
        public override object[] GetErrorTextParameters() {
            return new object[] { _price, _plu };
        }
    }
}
