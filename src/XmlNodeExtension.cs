/*
 * Reads typed values from the attributes of an XML node for the goods upload code. When the
 * attribute is absent, each method returns the caller's default. When the attribute is present but
 * unparsable, it throws XmlNodeExtensionException, which the upload methods report as error 401
 * (SendRecord turns a bad price into 503 instead). A null node throws ArgumentNullException.
 */
using System;
using System.Xml;
using System.Globalization;
using ZenreTix.Exceptions;

namespace ZenreTix {
    static class XmlNodeExtension {
        public static string ReadNodeAttributeStrValue(this XmlNode node, string name, string defaultValue = "")
        {
            if (node == null) throw new ArgumentNullException("this=node(Extension)");

            // A present but empty attribute returns "" rather than the default.
            var value = node.Attributes.GetNamedItem(name);
            if (value == null) return defaultValue;
            return value.Value;
        }

        public static long ReadNodeAttributeLongValue(this XmlNode node, string name, long defaultValue = 0)
        {
            if (node == null) throw new ArgumentNullException("this=node(Extension)");

            var value = node.Attributes.GetNamedItem(name);
            if (value == null) return defaultValue;

            long retValue;
            // Parsing uses the current culture's integer rules, so "12.5" or an empty value throws
            // instead of falling back to the default.
            if (Int64.TryParse(value.Value, out retValue)) {
                return retValue;
            } else {
                throw new XmlNodeExtensionException();
            }
        }

        public static uint ReadNodeAttributeUintValue(this XmlNode node, string name, uint defaultValue = 0)
        {
            if (node == null) throw new ArgumentNullException("this=node(Extension)");

            var value = node.Attributes.GetNamedItem(name);
            if (value == null) return defaultValue;

            uint retValue;
            // Negative text such as "-1" fails to parse and throws, so it never wraps around to a
            // large uint.
            if (UInt32.TryParse(value.Value, out retValue))
            {
                return retValue;
            }
            else
            {
                throw new XmlNodeExtensionException();
            }
        }

        public static double ReadNodeAttributeDoubleValue(this XmlNode node, string name, double defaultValue = 0)
        {
            if (node == null) throw new ArgumentNullException("this=node(Extension)");

            var value = node.Attributes.GetNamedItem(name);
            if (value == null) return defaultValue;

            double retValue;
            // The invariant culture is tried first, then Russian. "12.5" parses on the first try.
            // "12,5" fails there, because Float style has no thousands separator, and then parses
            // as 12.5 under ru-ru.
            if (Double.TryParse(value.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out retValue) || 
                Double.TryParse(value.Value, NumberStyles.Float, CultureInfo.GetCultureInfo("ru-ru"), out retValue))
            {
                return retValue;
            }
            else
            {
                throw new XmlNodeExtensionException();
            }
        }

        public static decimal ReadNodeAttributeDecimalValue(this XmlNode node, string name, decimal defaultValue = 0)
        {
            if (node == null) throw new ArgumentNullException("this=node(Extension)");

            var value = node.Attributes.GetNamedItem(name);
            if (value == null) return defaultValue;

            decimal retValue;
            // Uses the same two-culture fallback as the double reader, so both "99.90" and "99,90"
            // give 99.90.
            if (Decimal.TryParse(value.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out retValue) ||
                Decimal.TryParse(value.Value, NumberStyles.Float, CultureInfo.GetCultureInfo("ru-ru"), out retValue))
            {
                return retValue;
            }
            else
            {
                throw new XmlNodeExtensionException();
            }
        }

        public static bool ReadNodeAttributeBoolValue(this XmlNode node, string name, bool defaultValue = false)
        {
            if (node == null) throw new ArgumentNullException("this=node(Extension)");

            var value = node.Attributes.GetNamedItem(name);
            if (value == null) return defaultValue;
            if (value.Value == null) return defaultValue;

            // Lowercasing before TryParse means "TRUE" and "False" are accepted.
            var lowerValue = value.Value.ToLower();

            bool retValue;
            if (Boolean.TryParse(lowerValue, out retValue))
            {
                return retValue;
            }
            else
            {
                int retInt;
                // Integer text is the fallback: "0" gives false and any other integer, such as "2"
                // or "-1", gives true. Text such as "yes" or "" throws.
                if (Int32.TryParse(value.Value, out retInt))
                {
                    return retInt != 0;
                }
                throw new XmlNodeExtensionException();
            }
        }
    }
}
