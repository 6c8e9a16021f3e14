using System.IO;

namespace CalriMex
{
    /// <summary>
    /// Ключ, который драйвер передаёт ККТ при закрытии чека
    /// </summary>
    public static class KeyReader
    {
        private const string FileName = "TORRALINDriver.key";

        /// <summary>
        /// Читает ключ из файла рядом с библиотекой драйвера; без файла ключ пуст
        /// </summary>
        public static byte[] GetKey()
        {
            string KeyPath = Path.Combine(Path.GetDirectoryName(typeof(KeyReader).Assembly.Location), FileName);
            return File.Exists(KeyPath) ? File.ReadAllBytes(KeyPath) : new byte[0];
        }
    }
}
