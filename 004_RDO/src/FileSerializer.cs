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
        public static void Save(string file, Type serialFormat_type, object obj)
        {
            SerializationFormat type = SerializationFormat.Binary;
            Stream fileStream = null;
            MemoryStream buffer = new MemoryStream();
            XmlTextWriter textWriter = null;
            try
            {
                // Serialised into memory first, so a save that fails partway leaves an existing
                // file as it was.
                if (type == SerializationFormat.Xml)
                {
                    XmlSerializer ser = new XmlSerializer(serialFormat_type);
                    textWriter = new XmlTextWriter(buffer, null);
                    ser.Serialize(textWriter, obj);
                    textWriter.Flush();
                }
                else if (type == SerializationFormat.Binary)
                {
                    BinaryFormatter serializer = new BinaryFormatter();
                    serializer.Serialize(buffer, obj);
                }

                if (!File.Exists(file))
                    fileStream = File.Open(file, FileMode.Create);
                else
                    fileStream = File.Open(file, FileMode.Truncate);
                buffer.WriteTo(fileStream);
            }
            finally
            {
                if (textWriter != null)
                    textWriter.Close();

                if (fileStream != null)
                {
                    fileStream.Close();
                    fileStream.Dispose();
                }
            }
        }

        public static object Load(string file, Type serialFormat_type)
        {

            if (!Directory.Exists(AppPaths.hk()))
                Directory.CreateDirectory(AppPaths.hk());

            if (!File.Exists(file))
                return Activator.CreateInstance(serialFormat_type);

            SerializationFormat type = SerializationFormat.Binary;
            Stream fileStream = null;
            object obj = null;
            try
            {
                fileStream = File.OpenRead(file);

                if (type == SerializationFormat.Xml)
                {
                    XmlSerializer ser = new XmlSerializer(serialFormat_type);
                    obj = ser.Deserialize(fileStream);
                }
                else if (type == SerializationFormat.Binary)
                {
                    BinaryFormatter deserializer = new BinaryFormatter();
                    VersionBinder Binder = new VersionBinder();
                    deserializer.Binder = Binder;

                    obj = deserializer.Deserialize(fileStream);
                }
            }
            catch (Exception)
            {
                if (serialFormat_type == typeof(Root))
                    MessageBox.Show(ResourceStrings.LoadString(2016609686), ResourceStrings.LoadString(2016609378),
                        MessageBoxButtons.OK, MessageBoxIcon.Error);

                if (serialFormat_type == typeof(Settings))
                    MessageBox.Show(ResourceStrings.LoadString(2016609394), ResourceStrings.LoadString(2016609378),
                        MessageBoxButtons.OK, MessageBoxIcon.Error);

                return Activator.CreateInstance(serialFormat_type);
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
