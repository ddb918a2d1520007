// Stand-in for file access (FileHandler) of the larger program, which can't be had: objects saved
// as XML, and as XML encrypted with AES for the .mos files. The stand-in uses a key of its own, so
// its .mos files are not those of the station program.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace FileHandler
{
    public interface INonStaticFileAccessor
    {
        object Load(string filePath, Type type);
        void SaveObjectToXml(string filePath, object value, Type type);
        void SerializeObjectAndEncrypt(object value, string filePath);
        object DecryptAndDeserializeObject(string filePath, Type type);
    }

    public class NonStaticFileAccessor : INonStaticFileAccessor
    {
        private const int IV_SIZE = 16;
        private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes(nameof(NonStaticFileAccessor)));

        public object Load(string filePath, Type type)
        {
            using (var stream = File.OpenRead(filePath))
            {
                return new XmlSerializer(type).Deserialize(stream);
            }
        }

        public void SaveObjectToXml(string filePath, object value, Type type)
        {
            using (var stream = File.Create(filePath))
            {
                new XmlSerializer(type).Serialize(stream, value);
            }
        }

        /// <summary>
        /// Writes a new random IV and then the object's XML, encrypted.
        /// </summary>
        public void SerializeObjectAndEncrypt(object value, string filePath)
        {
            var xml = new MemoryStream();
            new XmlSerializer(value.GetType()).Serialize(xml, value);

            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                byte[] iv = RandomNumberGenerator.GetBytes(IV_SIZE);
                byte[] cipher = aes.EncryptCbc(xml.ToArray(), iv);
                File.WriteAllBytes(filePath, [.. iv, .. cipher]);
            }
        }

        /// <summary>
        /// Reads a file written by SerializeObjectAndEncrypt; a damaged or foreign file throws a
        /// CryptographicException.
        /// </summary>
        public object DecryptAndDeserializeObject(string filePath, Type type)
        {
            byte[] content = File.ReadAllBytes(filePath);
            if (content.Length < IV_SIZE)
            {
                throw new CryptographicException("The file is too short to be encrypted.");
            }

            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                byte[] xml = aes.DecryptCbc(content.AsSpan(IV_SIZE), content.AsSpan(0, IV_SIZE));
                return new XmlSerializer(type).Deserialize(new MemoryStream(xml));
            }
        }
    }
}
