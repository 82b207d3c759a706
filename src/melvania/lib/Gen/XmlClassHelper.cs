/*
 * Reads and writes objects as XML through XmlSerializer, turning every exception into a null or
 * false result instead of letting it escape. Loading parses the file with DTDs prohibited and no
 * resolver. The file-name save overload creates or truncates the file and hands the open stream to
 * the stream overload, which does the actual serialization.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace melvania.lib.Gen
{
    public static class XmlClassHelper
    {
        /// <summary>
        /// Reads an object of type t from the file; null on any error.
        /// </summary>
        public static object LoadXML(string fileName, Type t)
        {
            try
            {
                XmlSerializer ser = new XmlSerializer(t);
                using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    XmlReaderSettings settings = new XmlReaderSettings();
                    // A document carrying a DTD raises an exception here, which the catch turns
                    // into a null result; with no resolver, no external reference is fetched.
                    settings.DtdProcessing = DtdProcessing.Prohibit;
                    settings.XmlResolver = null;
                    using (XmlReader reader = XmlReader.Create(stream, settings))
                        return ser.Deserialize(reader);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes o to the stream and leaves it open; false on any error.
        /// </summary>
        public static bool XMLSave(object o, Type t, Stream s)
        {
            try
            {
                // The stream is left open and its position after the written text; the caller owns
                // and disposes it.
                new XmlSerializer(t).Serialize(s, o);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool XMLSave(object o, Type t, string fileName)
        {
            try
            {
                // FileMode.Create empties an existing file before writing, so a serialization
                // failure reported as false can leave the file empty or partly written.
                using (FileStream stream = new FileStream(fileName, FileMode.Create))
                    return XMLSave(o, t, stream);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
