/*
 * Carries an out-of-range item code with its PLU number as error 501, whose message template takes
 * the code as {0} and the PLU as {1}.
 */
namespace ZenreTix.Exceptions {
    class BadCodeException : UserDataExceptionBase {
        private long _code;
        private long _plu;
        public BadCodeException(long code, long plu) {
            _code = code;
            _plu = plu;
        }
        public override int GetErrorCode() {
            return 501;
        }
        public override object[] GetErrorTextParameters() {
            return new object[] { _code, _plu };
        }
    }
}
