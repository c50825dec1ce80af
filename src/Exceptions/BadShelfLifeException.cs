/*
 * Carries an out-of-range shelf life with its PLU number as error 504. CheckPluData raises it for
 * values below 0 or above 65534.
 */
namespace ZenreTix.Exceptions {
    class BadShelfLifeException : UserDataExceptionBase {
        private long _shelfLife;
        private long _plu;
        public BadShelfLifeException(long shelfLife, long plu) {
            _shelfLife = shelfLife;
            _plu = plu;
        }
        public override int GetErrorCode() {
            return 504;
        }
        public override object[] GetErrorTextParameters() {
            return new object[] { _shelfLife, _plu };
        }
    }
}
