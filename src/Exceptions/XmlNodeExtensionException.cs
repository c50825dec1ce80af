/*
 * Signals an XML attribute whose text could not be parsed; both upload methods turn it into error
 * 401.
 */
using System;

namespace ZenreTix.Exceptions {
    internal class XmlNodeExtensionException : Exception
    {
        public XmlNodeExtensionException() { }
    }
}
