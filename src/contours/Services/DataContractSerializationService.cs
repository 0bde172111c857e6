/*
 * Writes an object as data-contract XML to a named file and reads one back, building a serializer
 * for the declared type on each call. Reading lifts the reader's size limits, so a large project
 * file is not refused for its size.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace CyreNia.Services
{
    /// <summary>
    /// Writes objects to files as data-contract XML, and reads them back.
    /// </summary>
    public class DataContractSerializationService : ISerializerService
    {
        public void Serialize<T>(T value, string fileName)
        {
            using (XmlWriter writer = XmlWriter.Create(fileName))
            {
                // The serializer is built for T, not for the runtime type of value.
                new DataContractSerializer(typeof(T)).WriteObject(writer, value);
            }
        }

        public T Deserialize<T>(string fileName)
        {
            using (FileStream stream = File.OpenRead(fileName))
            using (XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(stream, XmlDictionaryReaderQuotas.Max))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(reader);
            }
        }
    }
}
