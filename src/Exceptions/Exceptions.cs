using System;

namespace ZenreTix.Exceptions
{
    /// <summary>
    /// Base for errors in user-supplied data. A caller maps the code to a localized message and
    /// formats it with the parameters.
    /// </summary>
    public abstract class UserDataExceptionBase : Exception
    {
        /// <summary>
        /// Код ошибки для преобразования в локализованный текст ошибки
        /// </summary>
        public abstract int GetErrorCode();

        /// <summary>
        /// Параметры к локализованному тексту ошибки
        /// </summary>
        public abstract object[] GetErrorTextParameters();
    }

    class BadPluNumberException : UserDataExceptionBase
    {
        private long _plu;

        public BadPluNumberException(long plu)
        {
            _plu = plu;
        }

        public override int GetErrorCode()
        {
            // Code 502 is the key for the localized text about a PLU number that was rejected.
            return 502;
        }

        public override object[] GetErrorTextParameters()
        {
            // The rejected PLU number is the only formatting argument for that text.
            return new object[] { _plu };
        }
    }

}
