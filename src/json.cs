/*
 * Converts data-contract objects to and from JSON bytes with DataContractJsonSerializer, and reads
 * and writes them as files. Parse and Write work on byte arrays, while Load and Save add the file
 * access around them. Load returns null both when the file is missing and when reading or parsing
 * throws, so callers cannot tell those cases apart.
 */
using System.IO;
using System.Runtime.Serialization.Json;

namespace RalvoVio
{
    /// <summary>Serializacja JSON przez DataContractJsonSerializer (bez referencji do System.Web/Newtonsoft).</summary>
    internal static class Json
    {
        // UseSimpleDictionaryFormat: mapy serializuja sie jako {"klucz": wartosc}
        // zamiast listy obiektow Key/Value.
        private static readonly DataContractJsonSerializerSettings Settings = new DataContractJsonSerializerSettings
        {
            UseSimpleDictionaryFormat = true
        };

        public static T Parse<T>(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                return (T)new DataContractJsonSerializer(typeof(T), Settings).ReadObject(ms);
            }
        }

        public static byte[] Write<T>(T obj)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T), Settings).WriteObject(ms, obj);
                return ms.ToArray();
            }
        }

        public static T Load<T>(string path) where T : class
        {
            try
            {
                if (!File.Exists(path)) return null;
                return Parse<T>(File.ReadAllBytes(path));
            }
            catch { return null; }
        }

        public static void Save<T>(string path, T obj)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            // The object is fully serialized to memory and written to path + ".tmp" before the
            // existing file is touched, so if serialization or this write throws, the previous
            // file is left as it was.
            File.WriteAllBytes(tmp, Write(obj));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }
    }
}
