namespace CyreNia.Services
{
    /// <summary>Writes objects to files and reads them back.</summary>
    public interface ISerializerService
    {
        /// <summary>Writes the object to the file, over what it held.</summary>
        void Serialize<T>(T value, string fileName);

        /// <summary>Reads an object of the type from the file; throws where the file holds none.</summary>
        T Deserialize<T>(string fileName);
    }
}
