/*
 * Saves an object to a file and loads it back, and both methods fix the format to binary. Save
 * serialises into a memory buffer and then writes that buffer over the target file, and any
 * exception reaches the caller. Load first makes sure the directory from AppPaths.hk() exists. It
 * returns a newly constructed instance of the requested type when the file is absent or cannot be
 * deserialised, and shows an error box for Root and Settings.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Windows.Forms;
using RDO.Data;
using RDO.Data.Types;
using System.Runtime.Serialization.Formatters.Binary;

public static partial class FileSerializer
    {
        public static void Save(string file, Type objectType, object obj)
        {
            // The format is chosen here and again in Load, so the two must match or saved files
            // will not read back.
            SerializationFormat format = SerializationFormat.Binary;
            Stream fileStream = null;
            MemoryStream buffer = new MemoryStream();
            XmlTextWriter textWriter = null;
            try
            {
                // Serialised into memory first, so a save that fails partway leaves an existing
                // file as it was.
                if (format == SerializationFormat.Xml)
                {
                    XmlSerializer ser = new XmlSerializer(objectType);
                    textWriter = new XmlTextWriter(buffer, null);
                    ser.Serialize(textWriter, obj);
                    textWriter.Flush();
                }
                else if (format == SerializationFormat.Binary)
                {
                    BinaryFormatter serializer = new BinaryFormatter();
                    serializer.Serialize(buffer, obj);
                }

                // Truncate on an existing file means a shorter new payload leaves no stale
                // trailing bytes from the old content.
                if (!File.Exists(file))
                    fileStream = File.Open(file, FileMode.Create);
                else
                    fileStream = File.Open(file, FileMode.Truncate);
                // MemoryStream.WriteTo copies the whole buffer whatever its Position, so no rewind
                // is needed after serialising.
                buffer.WriteTo(fileStream);
            }
            finally
            {
                // Runs on failure too; with no catch here the exception still propagates after the
                // handles are closed.
                if (textWriter != null)
                    textWriter.Close();

                if (fileStream != null)
                {
                    fileStream.Close();
                    fileStream.Dispose();
                }
            }
        }

        public static object Load(string file, Type objectType)
        {

            if (!Directory.Exists(AppPaths.hk()))
                Directory.CreateDirectory(AppPaths.hk());

            // A missing file yields a default instance from the parameterless constructor, never
            // null.
            if (!File.Exists(file))
                return Activator.CreateInstance(objectType);

            SerializationFormat format = SerializationFormat.Binary;
            Stream fileStream = null;
            object obj = null;
            try
            {
                fileStream = File.OpenRead(file);

                if (format == SerializationFormat.Xml)
                {
                    XmlSerializer ser = new XmlSerializer(objectType);
                    obj = ser.Deserialize(fileStream);
                }
                else if (format == SerializationFormat.Binary)
                {
                    BinaryFormatter deserializer = new BinaryFormatter();
                    VersionBinder Binder = new VersionBinder();
                    // The binder takes part in resolving each type name read from the stream
                    // during deserialisation.
                    deserializer.Binder = Binder;

                    obj = deserializer.Deserialize(fileStream);
                }
            }
            catch (Exception)
            {
                // Any failure lands here. Only Root and Settings get a message, and other types
                // silently fall back to a default instance.
                if (objectType == typeof(Root))
                    MessageBox.Show(ResourceStrings.LoadString(2016609686), ResourceStrings.LoadString(2016609378),
                        MessageBoxButtons.OK, MessageBoxIcon.Error);

                if (objectType == typeof(Settings))
                    MessageBox.Show(ResourceStrings.LoadString(2016609394), ResourceStrings.LoadString(2016609378),
                        MessageBoxButtons.OK, MessageBoxIcon.Error);

                return Activator.CreateInstance(objectType);
            }
            finally
            {
                if(fileStream != null)
                {
                    fileStream.Close();
                    fileStream.Dispose();
                }
            }
            return obj;
        }
    }
