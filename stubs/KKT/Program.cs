// Stand-in KKT, not the real device: a plain replacement so that the driver can run without one.
// Started as "mono KKT.exe N", it opens a pseudo-terminal, links COM<N> in its working folder to it,
// answers the driver's frames (CalriMex.Interface.CommandGenerator) and prints what a KKT would print.
// It accepts no licence key: CloseCheck always answers 0x41.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using CalriMex.Interface;

namespace CalriMex.Stubs
{
    static class Program
    {
        const int O_RDWR = 2, O_NOCTTY = 0x100;

        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int open(string path, int flags);
        [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] static extern int tcsetattr(int fd, int actions, byte[] termios);
        [DllImport("libc")] static extern int symlink(string target, string link);
        [DllImport("libc")] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        static void Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);

            int Master = posix_openpt(O_RDWR | O_NOCTTY);
            if (Master < 0 || grantpt(Master) != 0 || unlockpt(Master) != 0)
                throw new IOException("Не удалось открыть псевдотерминал");
            string Slave = Marshal.PtrToStringAnsi(ptsname(Master));

            //сторона линии остаётся открытой, пока драйвер закрывает и открывает порт
            int Line = open(Slave, O_RDWR | O_NOCTTY);
            byte[] Termios = new byte[256];
            tcgetattr(Line, Termios);
            cfmakeraw(Termios);
            tcsetattr(Line, 0, Termios);

            string Link = "COM" + args[0];
            File.Delete(Link);
            if (symlink(Slave, Link) != 0)
                throw new IOException("Не удалось создать " + Link);
            Console.WriteLine("ККТ на {0} ({1})", Link, Slave);

            KKT Device = new KKT();
            while (true)
            {
                if (Read(Master, 1)[0] != CommandGenerator.Start)
                    continue;
                byte[] Length = Read(Master, 2);
                byte[] Body = Read(Master, (Length[0] << 8) + Length[1]);
                if (Read(Master, 1)[0] != CommandGenerator.CheckByte(Length.Concat(Body)))
                {
                    Console.WriteLine("Неверный контрольный байт, кадр пропущен");
                    continue;
                }

                Command Code = (Command)Body[0];
                byte[] Answer = CommandGenerator.GetCommand(Code, Device.Execute(Code, Body.Skip(1).ToArray()));
                write(Master, Answer, (IntPtr)Answer.Length);
            }
        }

        static byte[] Read(int Fd, int Count)
        {
            byte[] Buffer = new byte[Count];
            for (int Offset = 0; Offset < Count; )
            {
                byte[] Part = new byte[Count - Offset];
                int Got = (int)read(Fd, Part, (IntPtr)Part.Length);
                if (Got <= 0)
                    throw new IOException("Линия закрыта");
                Array.Copy(Part, 0, Buffer, Offset, Got);
                Offset += Got;
            }
            return Buffer;
        }
    }

    /// <summary>
    /// Состояние ККТ и ответы на команды: код результата, затем данные ответа
    /// </summary>
    class KKT
    {
        static readonly Encoding Text = Encoding.GetEncoding(1251);
        //строки регистрации в порядке драйвера; четвёртую драйвер шлёт пробелом
        static readonly string[] Fields = { "OrganizationName", "VATIN", "AddressSettle", "", "KKTNumber", "OFDVATIN", "OFDOrganizationName" };

        string[] Registration = new string[Fields.Length];
        byte TaxVariant, KKTParams;
        bool FNClosed, ShiftOpen;
        int Shift, Document, Check;
        long Cash;

        public byte[] Execute(Command Code, byte[] Data)
        {
            int Offset = 0;
            switch (Code)
            {
                case Command.TestDevice:
                    return Answer(0);

                case Command.GetParametersKKT:
                    string Table = string.Join(" ", Fields.Select((Name, i) => Name == "" ? null : string.Format("{0}=\"{1}\"", Name, Registration[i])).Where(x => x != null));
                    string Taxes = string.Join(",", Enumerable.Range(0, 6).Where(i => (TaxVariant & (1 << i)) != 0));
                    return Answer(0, Text.GetBytes(string.Format(
                        "<TableParametersKKT {0} TaxVariant=\"{1}\" DataEncryption=\"{2}\" AutomaticMode=\"{3}\" ServiceSign=\"{4}\" BSOSing=\"{5}\" />",
                        Table, Taxes, Flag(0x01), Flag(0x02), Flag(0x08), Flag(0x10))));

                case Command.Registration:
                    for (int i = 0; i < Fields.Length; i++)
                        Registration[i] = String(Data, ref Offset);
                    TaxVariant = Data[Offset];
                    KKTParams = Data[Offset + 1];
                    Document++;
                    Console.WriteLine(Data[Offset + 2] == 0 ? "Отчёт о регистрации" : "Отчёт об изменении параметров регистрации, причина " + Data[Offset + 2]);
                    Console.WriteLine("  {0}, ИНН {1}, {2}", Registration[0], Registration[1], Registration[2]);
                    return Answer(0);

                case Command.CloseFN:
                    FNClosed = true;
                    Document++;
                    Console.WriteLine("Отчёт о закрытии ФН");
                    return Answer(0);

                case Command.OpenShift:
                    if (ShiftOpen)
                        return Answer(0x0A);
                    ShiftOpen = true;
                    Shift++;
                    Document++;
                    Check = 0;
                    Console.WriteLine("Отчёт об открытии смены {0}, кассир {1}", Shift, String(Data, ref Offset));
                    return Answer(0, Number(Shift, 2), Number(Document, 4));

                case Command.CloseShift:
                    if (!ShiftOpen)
                        return Answer(0x06);
                    ShiftOpen = false;
                    Document++;
                    Console.WriteLine("Отчёт о закрытии смены {0}, кассир {1}", Shift, String(Data, ref Offset));
                    return Answer(0, Number(Shift, 2), Number(Document, 4));

                case Command.OpenCheck:
                    if (!ShiftOpen)
                        return Answer(0x06);
                    Offset = 2;
                    Console.WriteLine("Чек: признак расчёта {0}, СНО 0x{1:X2}, покупатель {2}", Data[0], Data[1], String(Data, ref Offset));
                    return Answer(0);

                case Command.AddNewString:
                    Offset = 13;
                    Console.WriteLine("  {0}: {1} x {2} = {3}, НДС {4}", String(Data, ref Offset), Value(Data, 4) / 1000m, Value(Data, 0) / 100m, Value(Data, 8) / 100m, Data[12]);
                    return Answer(0);

                case Command.CloseCheck:
                    Console.WriteLine("Чек не закрыт: неверный ключ");
                    return Answer(0x41);

                case Command.PrintText:
                    Console.WriteLine(String(Data, ref Offset));
                    return Answer(0);

                case Command.PrintQR:
                    Console.WriteLine("[QR] " + String(Data, ref Offset));
                    return Answer(0);

                case Command.CashInOutcome:
                    int Sum = Data[1] + (Data[2] << 8) + (Data[3] << 16) + (Data[4] << 24);
                    Cash += Data[0] == 1 ? Sum : -Sum;
                    Console.WriteLine("{0} {1:0.00}, в ящике {2:0.00}", Data[0] == 1 ? "Внесение" : "Выплата", Sum / 100m, Cash / 100m);
                    return Answer(0);

                case Command.PrintXReport:
                    if (!ShiftOpen)
                        return Answer(0x06);
                    Console.WriteLine("X-отчёт: смена {0}, чеков {1}, в ящике {2:0.00}", Shift, Check, Cash / 100m);
                    return Answer(0);

                case Command.GetStatus:
                    return Answer(0, Number(Shift, 2), Number(Check, 2), Number(ShiftOpen ? 2 : 1, 2), Text.GetBytes(Status()));

                case Command.PrintSettlementsReport:
                    Document++;
                    Console.WriteLine("Отчёт о текущем состоянии расчётов: {0}, документ {1}", Status(), Document);
                    return Answer(0);

                case Command.OpenCashDrawer:
                    Console.WriteLine("Денежный ящик открыт");
                    return Answer(0);
            }
            return Answer(0x01);
        }

        string Status()
        {
            return FNClosed ? "ФН закрыт" : ShiftOpen ? "Смена открыта" : "Смена закрыта";
        }

        string Flag(byte Bit)
        {
            return (KKTParams & Bit) != 0 ? "true" : "false";
        }

        static byte[] Answer(byte Result, params byte[][] Parts)
        {
            return new[] { Result }.Concat(Parts.SelectMany(x => x)).ToArray();
        }

        static byte[] Number(int Value, int Size)
        {
            return Enumerable.Range(0, Size).Select(i => (byte)(Value >> (8 * (Size - 1 - i)))).ToArray();
        }

        static int Value(byte[] Data, int Offset)
        {
            return (Data[Offset] << 24) + (Data[Offset + 1] << 16) + (Data[Offset + 2] << 8) + Data[Offset + 3];
        }

        /// <summary>
        /// Строка до байта 0x00 в кодировке 1251
        /// </summary>
        static string String(byte[] Data, ref int Offset)
        {
            int End = Array.IndexOf(Data, (byte)0, Offset);
            string Result = Text.GetString(Data, Offset, End - Offset);
            Offset = End + 1;
            return Result;
        }
    }
}
