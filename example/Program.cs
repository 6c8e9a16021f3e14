// Example host: does what 1C:Enterprise does with the driver, for one method given on the command line.
//   mono Example.exe PORT METHOD [ARG...]     (an ARG written @FILE stands for the text of FILE)
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace CalriMex.Example
{
    static class Program
    {
        /// <summary>
        /// Plays the host's order of calls: Init, GetInfo, SetParameter and Open, then the chosen
        /// method, then Close and Done. Returns 2 for a usage error or an unknown method, and
        /// otherwise 0, even when the method itself returned false.
        /// </summary>
        static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            if (args.Length < 2)
            {
                Console.WriteLine("mono Example.exe PORT METHOD [ARG...]");
                return 2;
            }

            TORRALINDriver Driver = new TORRALINDriver();
            Driver.Init(new object());
            object[] Info = new object[1];
            Driver.GetInfo(ref Info);
            Console.WriteLine("Версия компоненты: {0}", Info[0]);

            Driver.SetParameter("Port", args[0]);
            string DeviceID = string.Empty;
            // A failed Open is only reported; the method below still runs, with whatever DeviceID
            // Open left.
            if (!Driver.Open(ref DeviceID))
                Console.WriteLine("Open: false");

            // The name must match a method of IMyComponent exactly, case included; that method is
            // then invoked on Driver.
            MethodInfo Method = typeof(IMyComponent).GetMethod(args[1]);
            if (Method == null)
            {
                Console.WriteLine("Нет метода {0}", args[1]);
                return 2;
            }

            ParameterInfo[] Parameters = Method.GetParameters();
            object[] Values = new object[Parameters.Length];
            int Next = 2;
            for (int i = 0; i < Parameters.Length; i++)
            {
                Type Type = Parameters[i].ParameterType;
                // By-ref parameters take no command-line argument: they start as an empty string
                // or the type's default, and their values are printed after the call.
                if (Type.IsByRef)
                    Values[i] = Type.GetElementType() == typeof(string) ? string.Empty : Activator.CreateInstance(Type.GetElementType());
                else if (Parameters[i].Name == "DeviceID" || Parameters[i].Name == "ИДУстройства")
                    Values[i] = DeviceID;
                else
                {
                    // Other parameters take the remaining ARGs in order, and a missing one becomes
                    // an empty string. For example, for (string DeviceID, double Sum) run as "3
                    // METHOD 12.5", DeviceID comes from Open and Sum from args[2].
                    string Arg = Next < args.Length ? args[Next++] : string.Empty;
                    if (Arg.StartsWith("@"))
                        Arg = File.ReadAllText(Arg.Substring(1));
                    // Invariant culture, so "12.5" parses with a dot whatever the machine's
                    // locale.
                    Values[i] = Convert.ChangeType(Arg, Type, CultureInfo.InvariantCulture);
                }
            }

            object Result = Method.Invoke(Driver, Values);
            Console.WriteLine("{0}: {1}", Method.Name, Result);
            foreach (ParameterInfo Parameter in Parameters.Where(x => x.ParameterType.IsByRef))
                Console.WriteLine("  {0} = {1}", Parameter.Name, Values[Parameter.Position]);

            // Only a bool false result leads to the error query; null or any other result skips
            // it.
            if (false.Equals(Result))
            {
                string Description = string.Empty;
                int Code = Driver.GetLastError(ref Description);
                Console.WriteLine("Ошибка {0}: {1}", Code, Description);
            }

            Driver.Close(DeviceID);
            Driver.Done();
            return 0;
        }
    }
}
