using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;

namespace RDO.Data
{
    /// <summary>
    /// Class used to control the serialising and deserialsing of objects
    /// </summary>
    public static class Serialization
    {
        /// <summary>
        /// Serialization mothod used
        /// </summary>
        public enum SerializationMethod { Binary, XML };

        /// <summary>
        /// Method used to serialise an object and write it to file
        /// </summary>
        /// <param name="sFilePath">Location that the object will be written to</param>
        /// <param name="type">type of object to seralise</param>
        /// <param name="objectToSerialize">object to serialise</param>
        public static void Serialize(string sFilePath, Type type, Object objectToSerialize)
        {

            // The format is fixed to Binary here, so every file is written with BinaryFormatter,
            // and Deserialize must use the same choice to read it back.
            SerializationMethod method = SerializationMethod.Binary;

            Stream writerFile = null;
            MemoryStream buffer = new MemoryStream();
            System.Xml.XmlTextWriter toXmlWriter = null;
            try
            {
                // The object is serialised into memory first, so a save that fails partway leaves
                // an existing file as it was.
                if (method == SerializationMethod.XML)
                {
                    XmlSerializer x = new XmlSerializer(type);
                    toXmlWriter = new System.Xml.XmlTextWriter(buffer, null);

                    x.Serialize(toXmlWriter, objectToSerialize);
                    toXmlWriter.Flush();
                }
                else if (method == SerializationMethod.Binary)
                {
                    BinaryFormatter binaryWriter = new BinaryFormatter();
                    binaryWriter.Serialize(buffer, objectToSerialize);
                }

                // A missing file is created; an existing one is opened with Truncate. This empties
                // it first, so a shorter save leaves no stale bytes from a longer earlier one.
                if (!File.Exists(sFilePath))
                {
                    writerFile = File.Open(sFilePath, FileMode.Create);
                }
                else
                {
                    writerFile = File.Open(sFilePath, FileMode.Truncate);
                }
                buffer.WriteTo(writerFile);
            }
            finally
            {
                // The XML writer wraps the memory buffer, and is closed before the file stream.
                if (toXmlWriter != null) toXmlWriter.Close();
                if (writerFile != null)
                {
                    writerFile.Close();
                    writerFile.Dispose();
                }
            }
        }

        /// <summary>
        /// Method used to read an object back from file
        /// </summary>
        /// <param name="sFilePath">Location that the object will be read from</param>
        /// <param name="type">type of object to deserialise</param>
        /// <returns>The deserialised object, or a new instance if the file is missing or unreadable</returns>
        public static object Deserialize(string sFilePath, Type type)
        {

            SerializationMethod method = SerializationMethod.Binary;

            // Serialize does not create folders. Making the settings folder here, at load time, is
            // what lets a later save to that folder succeed.
            if (!Directory.Exists(InternalSettings.SettingsPath)) Directory.CreateDirectory(InternalSettings.SettingsPath);

            // A missing file is the normal first-run case, so it quietly yields a fresh default
            // instance with no message.
            if (!File.Exists(sFilePath)) return Activator.CreateInstance(type);

            Stream readerFile = null;
            Object obj = null;
            try
            {
                readerFile = File.OpenRead(sFilePath);

                if (method == SerializationMethod.XML)
                {
                    XmlSerializer readXml = new XmlSerializer(type);
                    obj = readXml.Deserialize(readerFile);
                }
                else if (method == SerializationMethod.Binary)
                {
                    BinaryFormatter readBinary = new BinaryFormatter();
                    // The binder is attached before reading, so it takes part in resolving the
                    // type names recorded in the file.
                    VersionBinder binder = new VersionBinder();
                    readBinary.Binder = binder;
                    obj = readBinary.Deserialize(readerFile);
                }
            }
            catch (Exception)
            {
                // Any failure while opening or reading lands here. Only Root and Settings show a
                // message; any other type silently gets a default instance. Nothing is written
                // back until the next save.
                if (type == typeof(RDO.Data.Types.Root)) System.Windows.Forms.MessageBox.Show("There was a problem loading the connections file, a new one has been created.", "RDO Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                if (type == typeof(RDO.Data.Types.Settings)) System.Windows.Forms.MessageBox.Show("There was a problem loading the settings file, a new one has been created with default settings.", "RDO Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return Activator.CreateInstance(type);
            }
            finally
            {
                if (readerFile != null)
                {
                    readerFile.Close();
                    readerFile.Dispose();
                }
            }
            return obj;
        }
    }
}
