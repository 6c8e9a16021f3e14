using System.Collections.Generic;
using System.Linq;

namespace CalriMex.Interface
{
    /// <summary>
    /// Кадр обмена с ККТ (команда и ответ устроены одинаково):
    ///   [0x02] [длина: 2 байта, старший первым] [код команды] [данные] [контрольный байт]
    /// Длина считает код команды и данные. Контрольный байт - XOR байтов длины, кода и данных.
    /// В команде данные - её параметры, в ответе - код результата и данные ответа.
    /// </summary>
    public static class CommandGenerator
    {
        public const byte Start = 0x02;

        public static byte[] GetCommand(Command Code, params byte[] Parameters)
        {
            int Length = Parameters.Length + 1;
            List<byte> Body = new List<byte>() { (byte)(Length >> 8), (byte)Length, (byte)Code };
            Body.AddRange(Parameters);

            List<byte> Frame = new List<byte>() { Start };
            Frame.AddRange(Body);
            Frame.Add(CheckByte(Body));
            return Frame.ToArray();
        }

        public static byte CheckByte(IEnumerable<byte> Bytes)
        {
            return Bytes.Aggregate((byte)0, (Sum, Value) => (byte)(Sum ^ Value));
        }
    }
}
