using System;
using System.IO.Ports;
using System.Linq;

namespace CalriMex.Interface
{
    public static class PortHelper
    {
        /// <summary>
        /// Читает один кадр ответа ККТ (см. CommandGenerator) и возвращает его данные:
        /// байт 0 - код результата, далее ответ
        /// </summary>
        public static byte[] ReadResponse(SerialPort Port)
        {
            if (Read(Port, 1)[0] != CommandGenerator.Start)
                throw new Exception("Неверный начальный байт ответа");

            byte[] Length = Read(Port, 2);
            byte[] Body = Read(Port, (Length[0] << 8) + Length[1]);
            if (Read(Port, 1)[0] != CommandGenerator.CheckByte(Length.Concat(Body)))
                throw new Exception("Неверный контрольный байт ответа");

            //без кода команды
            return Body.Skip(1).ToArray();
        }

        private static byte[] Read(SerialPort Port, int Count)
        {
            byte[] Buffer = new byte[Count];
            for (int Offset = 0; Offset < Count; )
            {
                int Got = Port.Read(Buffer, Offset, Count - Offset);
                //линия закрыта: ответа не будет
                if (Got == 0)
                    throw new TimeoutException("Линия закрыта");
                Offset += Got;
            }
            return Buffer;
        }
    }
}
