/*
 * Deep-copies an object by binary-serializing it into a memory stream and reading it back. Any
 * failure, such as a type not marked serializable, returns null instead of throwing.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace BraroTec.ProcessingService.Core
{
    public static class CloneBySerialization
    {
        private static readonly BinaryFormatter binaryFormatter = new BinaryFormatter();

        public static object Clone(object toClone)
        {
            try
            {
                using (var stream = new MemoryStream())
                {
                    binaryFormatter.Serialize(stream, toClone);
                    stream.Position = 0;
                    return binaryFormatter.Deserialize(stream);
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
