/*
 * Small helpers: splitting a stored phone string into number and extension, XML round-tripping
 * through XmlSerializer, and turning a string into a usable file name.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Zalvario.Meep.Connector
{
    internal static class Utils
    {
        public static int MeepDictionary => 8209;

        public static string PhonePart(string phone)
        {
            // An all-zero or empty string yields ""; otherwise the first 10 characters are the
            // number.
            if (phone == "".PadRight(phone.Length, '0'))
                return "";
            return phone.Length <= 10 ? phone : phone.Substring(0, 10);
        }

        public static string ExtensionPart(string phone)
        {
            // First 10 characters make up the phone number
            if (phone.Length < 14 || phone == "".PadRight(phone.Length, '0'))
                return "";

            // Characters 10 to 13 hold the extension, with leading zeros dropped: "12345678900042"
            // gives "42", while "1234567890", shorter than 14, gives "".
            return phone.Substring(10, 4).TrimStart(new[]{'0'});
        }

        /// <summary>
        /// Serializes with the type argument T, not obj's runtime type, and parses the UTF-8 bytes
        /// back as an element.
        /// </summary>
        public static XElement ToXElement<T>(this object obj)
        {
            using (var memoryStream = new MemoryStream())
            {
                using (TextWriter streamWriter = new StreamWriter(memoryStream))
                {
                    var xmlSerializer = new XmlSerializer(typeof(T));
                    xmlSerializer.Serialize(streamWriter, obj);
                    return XElement.Parse(Encoding.UTF8.GetString(memoryStream.ToArray()));
                }
            }
        }

        public static T FromXElement<T>(this XElement xElement)
        {
            var xmlSerializer = new XmlSerializer(typeof(T));
            return (T) xmlSerializer.Deserialize(xElement.CreateReader());
        }

        public static string ToFileName(this string fileName)
        {
            var invalidFileNameChars = Path.GetInvalidFileNameChars();
            foreach (var c in invalidFileNameChars)
            {
                fileName = fileName.Replace(c, '_');
            }
            return fileName;
        }
    }
}
