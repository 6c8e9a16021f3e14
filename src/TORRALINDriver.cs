/*
 * Exposes a COM add-in that drives a fiscal cash register over a serial port, with each
 * Cyrillic-named interface method forwarding unchanged to an English-named twin. The host first
 * calls GetParameters and SetParameter to choose a port, then Open, which caches one SerialPort
 * per port name in the static Devices map and returns that name as the device ID. Every later
 * command looks its port up by that ID, sends a frame built by Interface.CommandGenerator, reads
 * the reply through Interface.PortHelper, and treats reply byte 0 as the device status. Failures
 * leave their code in the static ErrorCode, which GetLastError turns into a message from the
 * Errors table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace CalriMex
{
    /// <summary>
    /// With ClassInterfaceType.None, COM clients reach the methods only through the implemented
    /// interfaces, and the ProgId is the name the host uses to create the object.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("AddIn.TORRALINDriver")]
    public class TORRALINDriver : AddInBase, IMyComponent
    {

        #region Properties

        /// <summary>
        /// Maps device status codes, plus the driver's own 2 and 500, to the short messages
        /// returned by GetLastError.
        /// </summary>
        private static Dictionary<int, string> Errors { get; set; }
        /// <summary>
        /// Holds the code of the most recent failure. Every value assigned in this class is a key
        /// of Errors: 2, 500 (0x01F4), or a reply byte already checked with ContainsKey. Successful
        /// calls never reset it.
        /// </summary>
        private static int ErrorCode { get; set; }
        /// <summary>
        /// Refreshed by each GetParameters call and read nowhere else in this class.
        /// </summary>
        private static string[] Ports { get; set; }
        /// <summary>
        /// Set by SetParameter as "COM" plus the chosen number. Open and DeviceTest use it as the
        /// port to connect to.
        /// </summary>
        private static string PortName { get; set; }
        /// <summary>
        /// Keeps one SerialPort per port name for the whole process, because all these members are
        /// static. Close shuts a port but leaves its entry, so a later Open with the same name
        /// reuses the same object.
        /// </summary>
        private static Dictionary<string, System.IO.Ports.SerialPort> Devices { get; set; }

        #endregion

        /// <summary>
        /// The static constructor runs once before first use, so the port cache and the message
        /// table exist before any instance method runs.
        /// </summary>
        static TORRALINDriver()
        {
            Devices = new Dictionary<string, System.IO.Ports.SerialPort>();
            // Includes the 0x01F4 (500) entry because every catch block stores 500. Without it,
            // GetLastError would throw KeyNotFoundException after any caught exception.
            Errors = new Dictionary<int, string>()
            {
                {0x0000,"ОК"},
                {0x0001,"Неизвест.команда"},
                {0x0002,"Неверные параметры команды"},
                {0x0003,"Неизвестн.ошибка"},
                {0x0004,"Нет связи с ФН"},
                {0x0005,"Обрыв бумаги"},
                {0x0006,"Смена не открыта"},
                {0x0007,"Закройте смену"},
                {0x0008,"Мало наличных"},
                {0x0009,"ФН не фискализ."},
                {0x000A,"Смена уже откр."},
                {0x000B,"Неверная дата"},
                {0x000C,"Неверное время"},
                {0x000D,"Неотправл.док-ты"},
                {0x000E,"Нужен перезапуск"},
                {0x000F,"Ош.отмены док-та"},
                {0x0010,"Не получ.пар.см."},
                {0x0011,"Ош.получ.реквиз."},
                {0x0012,"Ош.чтения рекв."},
                {0x0014,"Нет связи с ОФД"},
                {0x0015,"Ош.получ.статуса"},
                {0x0016,"Разряд батареи"},
                {0x0017,"Неверный тип ФД"},
                {0x0018,"Не заданы настр."},
                {0x0019,"Переполнение"},
                {0x0020,"Нев.форм.команды"},
                {0x0021,"Нев.состояние ФН"},
                {0x0022,"Ошибка ФН"},
                {0x0023,"Ошибка КС ФН"},
                {0x0024,"Зак. срок эк. ФН"},
                {0x0025,"Архив ФН переп."},
                {0x0026,"Нев. дата/вр. ФН"},
                {0x0027,"Нет данных"},
                {0x0028,"Нев.парам.ком.ФН"},
                {0x0029,"Превышение TLV"},
                {0x0030,"Нет трансп.соед."},
                {0x0031,"Исчерп.ресурс КС"},
                {0x0032,"Исч.ресурс хран."},
                {0x0033,"Исч.рес.ожидания"},
                {0x0034,"Смена более 24 ч"},
                {0x0035,"Нев.раз.во врем."},
                {0x0036,"Сообщ.не принято"},
                {0x0040,"Ошибочный ЗН ККТ"},
                {0x0041,"Неверный ключ"},
                {0x01F4,"Ошибка связи с ККТ"},
            };
        }


        #region IMyComponent Members

        public string ПолучитьНомерВерсии()
        {            
            return GetVersion();
        }

        /// <summary>
        /// Returns a fixed version string. No device is contacted.
        /// </summary>
        public string GetVersion()
        {
            return "2.1";
        }

        public bool ПолучитьОписание(ref string Наименование, ref string Описание, ref string ТипОборудования, ref int РевизияИнтерфейса, ref bool ИнтеграционнаяБиблиотека, ref bool ОсновнойДрайверУстановлен, ref string URLСкачивания)
        {            
            return GetDescription(ref Наименование, ref Описание, ref ТипОборудования, ref РевизияИнтерфейса, ref ИнтеграционнаяБиблиотека, ref ОсновнойДрайверУстановлен, ref URLСкачивания);
        }

        /// <summary>
        /// Fills every out field with constant values and always reports success. The host reads
        /// these to describe and classify the driver.
        /// </summary>
        public bool GetDescription(ref string Name, ref string Description, ref string EquipmentType, ref int InterfaceRevision, ref bool IntegrationLibrary, ref bool MainDriverInstalled, ref string DownloadURL)
        {             
            Name = "1С-драйвер КАСБИ-02Ф";
            Description = "Драйвер подключаемого оборудования по стандарту 1С:совместимо";                 
            EquipmentType = "ФискальныйРегистратор";
            // Reported to the host as the interface revision, together with the fixed equipment
            // type string above.
            InterfaceRevision = 2001;            
            IntegrationLibrary = false;
            MainDriverInstalled = false;
            DownloadURL = "www.vendor.example";
            return true;
        }

        public int ПолучитьОшибку(ref string ОписаниеОшибки)
        {            
            return GetLastError(ref ОписаниеОшибки);
            
        }

        /// <summary>
        /// The lookup cannot miss, because ErrorCode starts at 0 (the success entry) and is only
        /// ever set to keys of Errors. After several calls, it describes the latest failure even if
        /// later calls succeeded.
        /// </summary>
        public int GetLastError(ref string ErrorDescription)
        {                        
            ErrorDescription = Errors[ErrorCode];
            return ErrorCode;
        }


        public bool ПолучитьПараметры(ref string ТаблицаПараметров)
        {            
            return GetParameters(ref ТаблицаПараметров);
        }

        /// <summary>
        /// Builds the settings form XML the host shows to the user. The form has a read-only model
        /// field and a numeric Port choice list made from the serial ports present on this machine.
        /// </summary>
        public bool GetParameters(ref string TableParameters)
        {
            Ports = System.IO.Ports.SerialPort.GetPortNames();
            string SelectItems = string.Empty;
            
            // Produces one Item per port, with the "COM" text stripped from the value. For
            // example, "COM3" yields Value="3" with the caption COM3, which SetParameter later
            // turns back into "COM3".
            if (Ports != null)            
                foreach (string i in Ports)
                    SelectItems += string.Format("<Item Value=\"{0}\">{1}</Item>{2}", i.Replace("COM", string.Empty), i, Environment.NewLine);

            
            // The {0} slot receives the generated items, placed after the fixed value-0 "not
            // selected" entry. With no ports present, that placeholder is the only choice.
            TableParameters = string.Format("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>\r\n" +
                        " <Settings>\r\n" +
                        "      <Page Caption=\"Параметры\">    \r\n" +
                        "         <Group Caption=\"Параметры подключения\">\r\n" +
                        "           <Parameter Name=\"Model\" Caption=\"Модель ККТ\" TypeValue=\"String\" ReadOnly=\"true\" DefaultValue=\"КАСБИ-02Ф\" /> \r\n" +
                        "           <Parameter Name=\"Port\" Caption=\"Порт\" TypeValue=\"Number\" DefaultValue=\"0\">\r\n" +
                        "              <ChoiceList>\r\n" +
                        "                  <Item Value=\"0\">Не выбран</Item>\r\n" +
                        "                  {0}\r\n" +
                        "               </ChoiceList>\r\n" +
                        "           </Parameter>\r\n" +
                        "         </Group>\r\n" +
                        "      </Page>\r\n" +
                        " </Settings>", SelectItems);                       
            return true;
        }

        public bool УстановитьПараметр(string Имя, object Значение)
        {            
            return SetParameter(Имя, Значение);
        }

        /// <summary>
        /// Only the name "Port" has an effect. Any other name is ignored, yet the method still
        /// returns true.
        /// </summary>
        public bool SetParameter(string Name, object Value)
        {                        
            switch (Name)
            {
                case "Port":
                    // Concatenates whatever value arrives. A value of 3 gives "COM3", and the
                    // placeholder value 0 gives "COM0", which Open will then fail to open.
                    PortName = "COM" + Value;
                    break;
            }

            return true;
        }

        public bool Подключить(ref string ИДУстройства)
        {            
            return Open(ref ИДУстройства);
        }

        /// <summary>
        /// On success, the port name itself becomes the device ID that every other command passes
        /// back in. Any exception, including a null PortName reaching ContainsKey, makes Open
        /// return false with code 500 and an empty ID.
        /// </summary>
        public bool Open(ref string DeviceID)
        {
            try
            {
                System.IO.Ports.SerialPort Device = null;

                // Reuses a cached port so that a second Open of the same name neither creates nor
                // registers a duplicate. Devices.Add would throw on a duplicate key.
                if (Devices.ContainsKey(PortName))
                    Device = Devices[PortName];
                else
                {
                    // The 10000 ms read timeout bounds how long each PortHelper.ReadResponse can
                    // wait on this port.
                    Device = new System.IO.Ports.SerialPort()
                    {
                        PortName = PortName,
                        ReadTimeout = 10000
                    };
                    Devices.Add(PortName, Device);                   
                }

                // The IsOpen check lets repeated Open calls succeed on a port that is already
                // open, instead of throwing.
                if (!Device.IsOpen) Device.Open();
                DeviceID = PortName;
                return true;
            }
            catch
            {              
                ErrorCode = 500;
                DeviceID = string.Empty;
                return false;
            }
        }

        public bool Отключить(string ИДУстройства)
        {            
            return Close(ИДУстройства);
        }

        /// <summary>
        /// An unknown DeviceID throws KeyNotFoundException and yields false with code 500. The
        /// cache entry is kept after closing.
        /// </summary>
        public bool Close(string DeviceID)
        {
            try
            {
                System.IO.Ports.SerialPort Device= Devices[DeviceID];
                Device.Close();
                return true;
            }
            catch
            {
                ErrorCode = 500;              
                return false;
            }
        }

        public bool ТестУстройства(ref string Описание, ref string АктивированДемоРежим)
        {                     
            return DeviceTest(ref Описание, ref АктивированДемоРежим);
        }

        /// <summary>
        /// Works on PortName rather than a device ID. It opens a short-lived port of its own, which
        /// the using block disposes on every path.
        /// </summary>
        public bool DeviceTest(ref string Description, ref string DemoModeIsActivated)
        {
            DemoModeIsActivated = "";
            try
            {
                using (System.IO.Ports.SerialPort Device = new System.IO.Ports.SerialPort() { PortName = PortName, ReadTimeout = 10000 })
                {
                    Device.Open();

                    //отправляем команду
                    byte[] Input = Interface.CommandGenerator.GetCommand(Interface.Command.TestDevice);
                    Device.Write(Input, 0, Input.Length);

                    byte[] Output = Interface.PortHelper.ReadResponse(Device);                                      
                    // Only a zero status counts as success. A nonzero status leaves the using
                    // block and reaches the throw below, so its message becomes the description.
                    if (Output[0] == 0)
                    {
                        Description = "Связь с устройством установлена";
                        return true;
                    }
                }
                // Also reached when the reply status is nonzero. An empty reply array would
                // instead throw IndexOutOfRangeException, whose own message is reported.
                throw new Exception("Ответ от устройства не получен");
            }
            catch (Exception ex)
            {
                // Description receives the exception text, while GetLastError reports only the
                // generic code 500.
                ErrorCode = 500;
                Description = ex.Message;
                return false;
            }
        }

        public bool ПолучитьДополнительныеДействия(ref string ТаблицаДействий)
        {                        
            return GetAdditionalActions(ref ТаблицаДействий);
        }

        /// <summary>
        /// Declares no extra actions, so the matching DoAdditionalAction accepts any name and does
        /// nothing.
        /// </summary>
        public bool GetAdditionalActions(ref string TableActions)
        {            
            TableActions = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><Actions></Actions>";
            return true;
        }

        public bool ВыполнитьДополнительноеДействие(string ИмяДействия)
        {            
            return DoAdditionalAction(ИмяДействия);
        }

        public bool DoAdditionalAction(string ActionName)
        {            
            return true;
        }

        public bool ПолучитьПараметрыККТ(string ИДУстройства, ref string ТаблицаПараметровККТ)
        {                        
            return GetDataKKT(ИДУстройства, ref ТаблицаПараметровККТ);
        }

        /// <summary>
        /// Returns the device's parameter table as text. The device supplies this content after the
        /// status byte, so the driver builds none of it.
        /// </summary>
        public bool GetDataKKT(string DeviceID, ref string TableParametersKKT)
        {
            try
            {
                System.IO.Ports.SerialPort Port = Devices[DeviceID];

                //отправляем команду
                byte[] Input = Interface.CommandGenerator.GetCommand(Interface.Command.GetParametersKKT);
                Port.Write(Input, 0, Input.Length);

                byte[] Output = Interface.PortHelper.ReadResponse(Port);
                // A nonzero status or a short reply ends in the catch and returns code 500. The
                // device's own status code is not kept here.
                if (Output[0] == 0)
                {
                    // Copies every byte after the status byte. For a reply of 00 41 42, RD holds
                    // 41 42.
                    List<byte> RD = new List<byte>();
                    for (int i = 1; i < Output.Length; i++)
                        RD.Add(Output[i]);

                    // Code page 1251 is the Windows Cyrillic encoding. The same page is used for
                    // every string sent to or read from the device in this class.
                    TableParametersKKT = System.Text.Encoding.GetEncoding(1251).GetString(RD.ToArray());

                    // Passes the text through Parser.DoubleQuotes once for each of the three
                    // attribute names, in this fixed order, before returning it to the host.
                    TableParametersKKT = Parser.DoubleQuotes(TableParametersKKT, "OrganizationName");
                    TableParametersKKT = Parser.DoubleQuotes(TableParametersKKT, "AddressSettle");
                    TableParametersKKT = Parser.DoubleQuotes(TableParametersKKT, "OFDOrganizationName");

                    return true;
                }
                throw new Exception();
            }
            catch (Exception)
            {
                ErrorCode = 500;                
                return false;
            }
        }

        public bool ОперацияФН(string ИДУстройства, int ТипОперации, string Кассир, string ПараметрыФискализации)
        {                      
            return OperationFN(ИДУстройства, ТипОперации, Кассир, ПараметрыФискализации);
        }

        /// <summary>
        /// Handles type 1 and type 2 (registration and re-registration) with one payload, and type
        /// 3 (closing) with an empty command. Any other type leaves Input null, which ends in the
        /// throw and code 500.
        /// </summary>
        public bool OperationFN(string DeviceID, int OperationType, string CashierName, string ParametersFiscal)
        {
            try
            {
                System.IO.Ports.SerialPort Port = Devices[DeviceID];
                byte[] Input = null;

                // ParametersFiscal here is the XML string parameter, deserialized into an object
                // of the class with the same name. Malformed XML throws and yields code 500.
                if (OperationType == 1 || OperationType == 2)
                {
                    ///Регистрация
                    ///Перерегистрация
                    ParametersFiscal InputParams = XMLDeserializer<ParametersFiscal>.Deserialize(ParametersFiscal);
                    #region Validate
                    //обнаружен автомат
                    if (InputParams.AutomaticMode || !string.IsNullOrEmpty(InputParams.AutomaticNumber) || InputParams.CalcOnlineSign)
                    {
                        // Any automatic-mode indication, whether the flag, a non-empty automatic
                        // number or the online calculation sign, is refused with code 2 before
                        // anything is sent.
                        ErrorCode = 2;
                        return false;
                    }

                    // Re-registration must carry a non-zero reason code, or it is refused with
                    // code 2.
                    if (OperationType == 2 && InputParams.ReasonCode == 0)
                    {
                        ErrorCode = 2;
                        return false;
                    }


                    // For a first registration the reason byte is forced to 0, whatever the XML
                    // contained.
                    if (OperationType == 1)
                        InputParams.ReasonCode = 0;

                    #endregion

                    // The payload is seven 1251-encoded strings, each followed by a 0x00
                    // terminator, then three single bytes for tax systems, flags and reason. A
                    // null string makes GetBytes throw, which ends in code 500.
                    List<byte> Params = new List<byte>();
                    Params.AddRange(System.Text.Encoding.GetEncoding(1251).GetBytes(InputParams.OrganizationName));
                    Params.Add(0x00);
                    Params.AddRange(System.Text.Encoding.GetEncoding(1251).GetBytes(InputParams.VATIN));
                    Params.Add(0x00);
                    Params.AddRange(System.Text.Encoding.GetEncoding(1251).GetBytes(InputParams.AddressSettle));
                    Params.Add(0x00);
                    // The fourth string slot always carries a single space, not a value from the
                    // input.
                    Params.AddRange(System.Text.Encoding.GetEncoding(1251).GetBytes(" "));
                    Params.Add(0x00);
                    Params.AddRange(System.Text.Encoding.GetEncoding(1251).GetBytes(InputParams.KKTNumber));
                    Params.Add(0x00);
                    Params.AddRange(System.Text.Encoding.GetEncoding(1251).GetBytes(InputParams.OFDVATIN));
                    Params.Add(0x00);
                    Params.AddRange(System.Text.Encoding.GetEncoding(1251).GetBytes(InputParams.OFDOrganizationName));
                    Params.Add(0x00);
                    // Sets one bit for each digit 0 to 5 that appears anywhere in the string. For
                    // example, "0,3" gives 0x01 + 0x08 = 0x09. Because this is a substring test,
                    // "10" sets both the 0 bit and the 1 bit.
                    byte TaxVariant = 0x00;
                    if (InputParams.TaxVariant.Contains("0")) TaxVariant += 0x01;
                    if (InputParams.TaxVariant.Contains("1")) TaxVariant += 0x02;
                    if (InputParams.TaxVariant.Contains("2")) TaxVariant += 0x04;
                    if (InputParams.TaxVariant.Contains("3")) TaxVariant += 0x08;
                    if (InputParams.TaxVariant.Contains("4")) TaxVariant += 0x10;
                    if (InputParams.TaxVariant.Contains("5")) TaxVariant += 0x20;

                    Params.Add(TaxVariant);

                    // Packs feature flags into one byte. With BSOSing and DataEncryption set, the
                    // value is 0x10 + 0x01 = 0x11. The 0x02 bit cannot be set at this point,
                    // because AutomaticMode was rejected above.
                    byte KKTParams = 0x00;
                    if (InputParams.BSOSing) KKTParams += 0x10;
                    if (InputParams.ServiceSign) KKTParams += 0x08;
                    if (InputParams.AutomaticMode) KKTParams += 0x02;
                    if (InputParams.DataEncryption) KKTParams += 0x01;

                    Params.Add(KKTParams);

                    // The reason code is truncated to a single byte by the cast.
                    Params.Add((byte)InputParams.ReasonCode);

                    Input = Interface.CommandGenerator.GetCommand(Interface.Command.Registration, Params.ToArray());
                }

                if (OperationType == 3)
                {
                    ///Закрытие ФН
                    Input = Interface.CommandGenerator.GetCommand(Interface.Command.CloseFN);
                }

                // A status found in Errors is passed on as the error code. A status outside the
                // table, or a missing command, falls through to the throw and becomes 500.
                if (Input != null)
                {
                    Port.Write(Input, 0, Input.Length);
                    byte[] Output = Interface.PortHelper.ReadResponse(Port);
                    if (Output[0] == 0x00)
                        return true;
                    else if (Errors.ContainsKey(Output[0]))
                    {
                        ErrorCode = Output[0];
                        return false;
                    }
                }

                throw new Exception();
            }
            catch (Exception)
            {
                ErrorCode = 500;
                return false;
            }
        }

        public bool ОткрытьСмену(string ИДУстройства, string Кассир, ref int НомерСмены, ref int НомерДокумента)
        {            
            return OpenShift(ИДУстройства, Кассир, ref НомерСмены, ref НомерДокумента);
        }

        /// <summary>
        /// Sends the cashier name as a 1251 string with a 0x00 terminator. On success, the shift
        /// and document numbers are decoded from the reply.
        /// </summary>
        public bool OpenShift(string DeviceID, string CashierName, ref int SessionNumber, ref int DocumentNumber)
        {
            try
            {
                System.IO.Ports.SerialPort Port = Devices[DeviceID];

                //отправляем команду
                List<byte> CashierNameArray = System.Text.Encoding.GetEncoding(1251).GetBytes(CashierName).ToList();
                CashierNameArray.Add(0x00);
                byte[] Input = Interface.CommandGenerator.GetCommand(Interface.Command.OpenShift, CashierNameArray.ToArray());
                Port.Write(Input, 0, Input.Length);

                byte[] Output = Interface.PortHelper.ReadResponse(Port);
                if (Output[0] == 0)
                {
                    // The shift number is two big-endian bytes. For example, reply bytes 01 02
                    // give 0x0102 = 258.
                    SessionNumber = Output[1] << 8;
                    SessionNumber = SessionNumber + Output[2];
                    // The document number is four big-endian bytes in reply bytes 3 to 6. For
                    // example, 00 00 01 2C gives 300.
                    DocumentNumber = Output[3] << 24;
                    DocumentNumber = DocumentNumber + (Output[4] << 16);
                    DocumentNumber = DocumentNumber + (Output[5] << 8);
                    DocumentNumber = DocumentNumber + Output[6];
                    return true;
                }
                else if (Errors.ContainsKey(Output[0]))
                {
                    ErrorCode = Output[0];
                    return false;
                }

                // Reached when the status byte is nonzero and not in Errors. The resulting throw
                // is turned into code 500, the same as a short reply or an unknown DeviceID.
                throw new Exception();
            }
            catch (Exception)
            {
                ErrorCode = 500;
                return false;
            }
        }

        public bool ЗакрытьСмену(string ИДУстройства, string Кассир, ref int НомерСмены, ref int НомерДокумента)
        {           
            return CloseShift(ИДУстройства, Кассир, ref НомерСмены, ref НомерДокумента);
        }

        /// <summary>
        /// Mirrors OpenShift with the CloseShift command and returns the same two-byte shift number
        /// and four-byte document number layout.
        /// </summary>
        public bool CloseShift(string DeviceID, string CashierName, ref int SessionNumber, ref int DocumentNumber)
        {
            try
            {
                System.IO.Ports.SerialPort Port = Devices[DeviceID];

                //отправляем команду
                List<byte> CashierNameArray = System.Text.Encoding.GetEncoding(1251).GetBytes(CashierName).ToList();
                CashierNameArray.Add(0x00);
                byte[] Input = Interface.CommandGenerator.GetCommand(Interface.Command.CloseShift, CashierNameArray.ToArray());
                Port.Write(Input, 0, Input.Length);

                byte[] Output = Interface.PortHelper.ReadResponse(Port);
                if (Output[0] == 0)
                {
                    SessionNumber = Output[1] << 8;
                    SessionNumber = SessionNumber + Output[2];
                    DocumentNumber = Output[3] << 24;
                    DocumentNumber = DocumentNumber + (Output[4] << 16);
                    DocumentNumber = DocumentNumber + (Output[5] << 8);
                    DocumentNumber = DocumentNumber + Output[6];
                    return true;
                }
                else if (Errors.ContainsKey(Output[0]))
                {
                    ErrorCode = Output[0];
                    return false;
                }

                throw new Exception();
            }
            catch (Exception)
            {
                ErrorCode = 500;
                return false;
            }
        }

        public bool СформироватьЧек(string ИДУстройства, string Кассир, bool Электронно, string ДанныеЧека, ref int НомерЧека, ref int НомерСмены, ref string ФискальныйПризнак, ref string АдресСайтаПроверки)
        {                           
            return ProcessCheck(ИДУстройства, Кассир, Электронно, ДанныеЧека, ref НомерЧека, ref НомерСмены, ref ФискальныйПризнак, ref АдресСайтаПроверки);            
        }

        /// <summary>
        /// Runs a sequence of commands on one port: open the check, add each position, then close
        /// it with the total and payment type. The first nonzero status stops the sequence, and its
        /// code is reported through the shared block after the success path.
        /// </summary>
        public bool ProcessCheck(string DeviceID, string CashierName, bool Electronically, string CheckPackage, ref int CheckNumber, ref int SessionNumber, ref string FiscalSign, ref string AddressSiteInspections)
        {
            try
            {
                // The XML package is deserialized before the port is looked up. Either step
                // failing throws and ends in code 500.
                CheckPackage InputParams = XMLDeserializer<CheckPackage>.Deserialize(CheckPackage);                               
                System.IO.Ports.SerialPort Port = Devices[DeviceID];
                List<byte> Params = new List<byte>();

                byte[] Input;
                byte[] Output;
                int TmpValue;

                #region Проверка итога
                // Adds all four payment amounts and counts the non-zero ones. Exactly one must be
                // non-zero. For example, Cash 100 with the rest at 0 passes with a total of 100,
                // while Cash 50 plus CashLessType1 50 is refused with code 2.
                decimal TotalValue = 0;
                int NotZeroCounter = 0;
                TotalValue += InputParams.Payments.Cash;
                if (InputParams.Payments.Cash != 0)
                    NotZeroCounter += 1;
                TotalValue += InputParams.Payments.CashLessType1;
                if (InputParams.Payments.CashLessType1 != 0)
                    NotZeroCounter += 1;
                TotalValue += InputParams.Payments.CashLessType2;
                if (InputParams.Payments.CashLessType2 != 0)
                    NotZeroCounter += 1;
                TotalValue += InputParams.Payments.CashLessType3;
                if (InputParams.Payments.CashLessType3 != 0)
                    NotZeroCounter += 1;

                if (NotZeroCounter != 1)
                {
                    ErrorCode = 2;
                    return false;
                }
                #endregion

                #region Начало чека
                // The open-check payload is one payment-type byte, one tax-system bit, then the
                // optional customer e-mail with a 0x00 terminator.
                Params.Add((byte)InputParams.Parameters.PaymentType);
                byte TaxVariant = 0x00;
                // Maps tax system 0 to 5 to a single bit from 0x01 to 0x20. Any other value sends
                // 0x00.
                switch (InputParams.Parameters.TaxVariant)
                {
                    case 0:
                        TaxVariant = 0x1;
                        break;
                    case 1:
                        TaxVariant = 0x2;
                        break;
                    case 2:
                        TaxVariant = 0x4;
                        break;
                    case 3:
                        TaxVariant = 0x8;
                        break;
                    case 4:
                        TaxVariant = 0x10;
                        break;
                    case 5:
                        TaxVariant = 0x20;
                        break;
                }
                Params.Add(TaxVariant);
                // With no e-mail, only the terminator byte is sent, so the field still appears as
                // an empty string.
                if (!string.IsNullOrEmpty(InputParams.Parameters.CustomerEmail))
                    Params.AddRange(System.Text.Encoding.GetEncoding(1251).GetBytes(InputParams.Parameters.CustomerEmail));
                Params.Add(0x00);

                Input = Interface.CommandGenerator.GetCommand(Interface.Command.OpenCheck, Params.ToArray());
                Port.Write(Input, 0, Input.Length);
                Output = Interface.PortHelper.ReadResponse(Port);

                // If the check did not open, execution skips to the error lookup with the
                // OpenCheck reply still in Output.
                if (Output[0] == 0)
                {
                    #endregion

                    #region Добавление позиций
                    // Each position is sent as its own AddNewString command. Params is cleared
                    // first, so no bytes carry over from the previous command.
                    foreach (FiscalString String in InputParams.Positions.Strings)
                    {
                        Params.Clear();

                        #region Подготовка параметров
                        // Price is sent in hundredths as four big-endian bytes. The int cast
                        // truncates toward zero, so 12.349 becomes 1234, which is 00 00 04 D2.
                        TmpValue = (int)(String.Price * 100);
                        Params.Add((byte)(TmpValue >> 24));
                        Params.Add((byte)(TmpValue >> 16));
                        Params.Add((byte)(TmpValue >> 8));
                        Params.Add((byte)(TmpValue));

                        // Quantity is rounded to three decimals and then scaled by 1000. For
                        // example, 1.5 becomes 1500, which is 00 00 05 DC.
                        TmpValue = (int)(Math.Round(String.Quantity, 3) * 1000);
                        Params.Add((byte)(TmpValue >> 24));
                        Params.Add((byte)(TmpValue >> 16));
                        Params.Add((byte)(TmpValue >> 8));
                        Params.Add((byte)(TmpValue));


                        // Amount uses the same truncating hundredths encoding as Price.
                        TmpValue = (int)(String.Amount * 100);
                        Params.Add((byte)(TmpValue >> 24));
                        Params.Add((byte)(TmpValue >> 16));
                        Params.Add((byte)(TmpValue >> 8));
                        Params.Add((byte)(TmpValue));

                        // Only the exact strings "18", "10", "0" and "none" map to rate codes
                        // 0x01, 0x02, 0x05 and 0x06. Any other value sends 0x00.
                        TaxVariant = 0x00;
                        switch (String.Tax)
                        {
                            case "18":
                                TaxVariant = 0x01;
                                break;
                            case "10":
                                TaxVariant = 0x02;
                                break;
                            case "0":
                                TaxVariant = 0x05;
                                break;
                            case "none":
                                TaxVariant = 0x06;
                                break;
                        }
                        Params.Add(TaxVariant);

                        if (!string.IsNullOrEmpty(String.Name))
                            Params.AddRange(System.Text.Encoding.GetEncoding(1251).GetBytes(String.Name));
                        Params.Add(0x00);
                        #endregion

                        Input = Interface.CommandGenerator.GetCommand(Interface.Command.AddNewString, Params.ToArray());
                        Port.Write(Input, 0, Input.Length);
                        Output = Interface.PortHelper.ReadResponse(Port);
                        // The first rejected position stops the loop, and its reply is left in
                        // Output. The close step below then sees a nonzero status and is skipped.
                        if (Output[0] != 0)
                            break;
                    }
                    #endregion

                    #region Закрытие чека
                    // With an empty position list, Output still holds the successful OpenCheck
                    // reply, so the check is closed with no items.
                    if (Output[0] == 0)
                    {
                        Params.Clear();

                        // The total is the sum checked above, sent in truncated hundredths,
                        // big-endian. For example, 100 becomes 10000, which is 00 00 27 10.
                        TmpValue = (int)(TotalValue * 100);
                        Params.Add((byte)(TmpValue >> 24));
                        Params.Add((byte)(TmpValue >> 16));
                        Params.Add((byte)(TmpValue >> 8));
                        Params.Add((byte)(TmpValue));

                        // Because exactly one payment is non-zero, only one of these assignments
                        // applies. Cash, CashLessType1, CashLessType2 and CashLessType3 give 1 to
                        // 4 respectively.
                        byte PaymentType = 0x00;
                        if (InputParams.Payments.Cash != 0) PaymentType = 1;
                        if (InputParams.Payments.CashLessType1 != 0) PaymentType = 2;
                        if (InputParams.Payments.CashLessType2 != 0) PaymentType = 3;
                        if (InputParams.Payments.CashLessType3 != 0) PaymentType = 4;
                        
                        Params.Add(PaymentType);
                        if (!string.IsNullOrEmpty(CashierName))
                            Params.AddRange(System.Text.Encoding.GetEncoding(1251).GetBytes(CashierName));
                        Params.Add(0x00);

                        // After the cashier name and its terminator, the payload ends with
                        // whatever bytes KeyReader.GetKey returns.
                        Params.AddRange(KeyReader.GetKey());

                        Input = Interface.CommandGenerator.GetCommand(Interface.Command.CloseCheck, Params.ToArray());                        
                        Port.Write(Input, 0, Input.Length);
                        Output = Interface.PortHelper.ReadResponse(Port);
                        if (Output[0] == 0)
                        {
                            // The close reply holds three four-byte big-endian numbers after the
                            // status: shift in bytes 1 to 4, check in bytes 5 to 8, and fiscal
                            // sign in bytes 9 to 12.
                            SessionNumber = Output[1] << 24;
                            SessionNumber = SessionNumber + (Output[2] << 16);
                            SessionNumber = SessionNumber + (Output[3] << 8);
                            SessionNumber = SessionNumber + Output[4];
                            CheckNumber = Output[5] << 24;
                            CheckNumber = CheckNumber + (Output[6] << 16);
                            CheckNumber = CheckNumber + (Output[7] << 8);
                            CheckNumber = CheckNumber + Output[8];
                            // The fiscal sign is built as uint so a top byte of 0x80 or more
                            // cannot go negative. D10 pads it to ten digits, so 123 becomes
                            // "0000000123". The uint maximum also has exactly ten digits.
                            uint Val;
                            Val = (uint)Output[9] << 24;
                            Val = Val + ((uint)Output[10] << 16);
                            Val = Val + ((uint)Output[11] << 8);
                            Val = Val + (uint)Output[12];
                            // FiscalSign, AddressSiteInspections and the two numbers are assigned
                            // only on this success path. On any failure the caller's ref values
                            // stay unchanged.
                            FiscalSign = Val.ToString("D10");
                            AddressSiteInspections = "www.nalog.ru";

                            #region Печать текстовых строк и баркодов
                            // Status bytes from these print commands are read but not checked. Any
                            // exception they raise is swallowed, so the method still returns true.
                            try
                            {
                                if (!string.IsNullOrEmpty(InputParams.Positions.TextString))
                                {
                                    Params.Clear();
                                    Params = System.Text.Encoding.GetEncoding(1251).GetBytes(InputParams.Positions.TextString).ToList();
                                    Params.Add(0x00);

                                    Input = Interface.CommandGenerator.GetCommand(Interface.Command.PrintText, Params.ToArray());
                                    Port.Write(Input, 0, Input.Length);
                                    Output = Interface.PortHelper.ReadResponse(Port);
                                }

                                // Only a barcode whose type is exactly "QR" is printed after the
                                // check. Any other barcode in the package is silently ignored.
                                if (InputParams.Positions.Barcode != null && InputParams.Positions.Barcode.BarcodeType == "QR")
                                {
                                    Params.Clear();
                                    Params = System.Text.Encoding.GetEncoding(1251).GetBytes(InputParams.Positions.Barcode.Value).ToList();
                                    Params.Add(0x00);

                                    Input = Interface.CommandGenerator.GetCommand(Interface.Command.PrintQR, Params.ToArray());
                                    Port.Write(Input, 0, Input.Length);
                                    Output = Interface.PortHelper.ReadResponse(Port);
                                }
                            }
                            catch (Exception)
                            {
                                //чек уже зарегистрирован: сбой печати текста и QR его не отменяет
                            }
                            #endregion

                            return true;
                        }
                    }
                    #endregion
                }

                // Reached when OpenCheck, a position or CloseCheck returned a nonzero status. A
                // status listed in Errors is passed on as the error code, and any other status
                // ends in code 500.
                if (Errors.ContainsKey(Output[0]))
                {
                    ErrorCode = Output[0];
                    return false;
                }
               
                throw new Exception();
            }
            catch (Exception)
            {
                ErrorCode = 500;
                return false;
            }
        }

        public bool СформироватьЧекКоррекции(string ИДУстройства, string Кассир, string ДанныеЧекаКоррекции, ref int НомерЧека, ref int НомерСмены, ref string ФискальныйПризнак, ref string АдресСайтаПроверки)
        {                    
            return ProcessCorrectionCheck(ИДУстройства, Кассир, ДанныеЧекаКоррекции, ref НомерЧека, ref НомерСмены, ref ФискальныйПризнак, ref АдресСайтаПроверки);            
        }

        /// <summary>
        /// Any call ends with false and code 2, so GetLastError reports the invalid-parameters
        /// message. No device command is sent.
        /// </summary>
        public bool ProcessCorrectionCheck(string DeviceID, string CashierName, string CheckCorrectionPackage, ref int CheckNumber, ref int SessionNumber, ref string FiscalSign, ref string AddressSiteInspections)
        {
            try
            {
                ErrorCode = 2;
                return false;
            }
            catch (Exception)
            {
                ErrorCode = 500;
                return false;
            }
        }

        public bool НапечататьТекстовыйДокумент(string ИДУстройства, string ДанныеДокумента)
        {            
            return PrintTextDocument(ИДУстройства, ДанныеДокумента);
        }

        /// <summary>
        /// Prints each text line as its own PrintText command, then prints each QR code. The first
        /// nonzero status aborts with code 500 rather than the device's status code.
        /// </summary>
        public bool PrintTextDocument(string DeviceID, string DocumentPackage)
        {
            List<string> Strings = new List<string>();
            try
            {
                PrintDocument InputParams = XMLDeserializer<PrintDocument>.Deserialize(DocumentPackage);

                // Checked before anything is printed, so a package containing any non-QR barcode
                // is refused with code 2 and no paper is used. A null Barcode list makes Count
                // throw, which ends in code 500.
                if (InputParams.Positions.Barcode.Count(x => x.BarcodeType != "QR") != 0)                
                {
                    ErrorCode = 2;
                    return false;
                }

                //пробелы
                Strings.Add(string.Empty);
                Strings.Add(string.Empty);
                Strings.Add(string.Empty);
                Strings.Add(string.Empty);

                // The document lines sit between four empty lines before and four after. Each
                // empty line still goes out as a PrintText command carrying only the 0x00
                // terminator.
                foreach (TextString Str in InputParams.Positions.TextString)                
                    Strings.Add(Str.Text);                

                Strings.Add(string.Empty);
                Strings.Add(string.Empty);
                Strings.Add(string.Empty);
                Strings.Add(string.Empty);

                System.IO.Ports.SerialPort Port = Devices[DeviceID];
                byte[] Input;
                byte[] Result;

                foreach (string Str in Strings)
                {
                    // Each line is encoded in code page 1251 with a 0x00 terminator, the same
                    // format used for PrintText in ProcessCheck.
                    List<byte> Params = System.Text.Encoding.GetEncoding(1251).GetBytes(Str).ToList();
                    Params.Add(0x00);

                    Input = Interface.CommandGenerator.GetCommand(Interface.Command.PrintText, Params.ToArray());
                    Port.Write(Input, 0, Input.Length);
                    Result = Interface.PortHelper.ReadResponse(Port);
                    if (Result[0] != 0)
                        throw new Exception();
                }

                // All text is printed before any barcode, whatever order the package lists them
                // in.
                foreach (Barcode Barcode in InputParams.Positions.Barcode)
                {
                    if (Barcode.BarcodeType == "QR")
                    {
                        List<byte> Params = System.Text.Encoding.GetEncoding(1251).GetBytes(Barcode.Value).ToList();
                        Params.Add(0x00);

                        Input = Interface.CommandGenerator.GetCommand(Interface.Command.PrintQR, Params.ToArray());
                        Port.Write(Input, 0, Input.Length);
                        Result = Interface.PortHelper.ReadResponse(Port);
                        if (Result[0] != 0)
                            throw new Exception();
                    }
                }
                return true;
            }
            catch (Exception)
            {
                ErrorCode = 500;
                return false;
            }
        }

        public bool НапечататьЧекВнесенияВыемки(string ИДУстройства, double Сумма)
        {                        
            return CashInOutcome(ИДУстройства, Сумма);
        }

        /// <summary>
        /// A positive amount marks cash in and any other amount, including zero, marks cash out.
        /// Only the magnitude is sent as the value.
        /// </summary>
        public bool CashInOutcome(string DeviceID, double Amount)
        {
            try
            {
                // Converts to rounded hundredths of the absolute value. For example, -12.5 gives
                // 1250.
                int CashValue = (int)Math.Round(Math.Abs(Amount) * 100, 0);
                // Unlike the other commands in this class, the value here is little-endian after
                // the direction byte. For example, -12.5 is sent as 00 E2 04 00 00.
                byte[] InParams = new byte[5] { (byte)(Amount > 0 ? 1 : 0), (byte)(CashValue), (byte)(CashValue >> 8), (byte)(CashValue >> 16), (byte)(CashValue >> 24) };
                System.IO.Ports.SerialPort Port = Devices[DeviceID];

                byte[] Input = Interface.CommandGenerator.GetCommand(Interface.Command.CashInOutcome, InParams);
                Port.Write(Input, 0, Input.Length);
                byte[] Output = Interface.PortHelper.ReadResponse(Port);
                // Any nonzero status becomes code 500. The Errors table is not consulted for this
                // command.
                if (Output[0] == 0)
                    return true;
                throw new Exception();
            }
            catch (Exception)
            {
                ErrorCode = 500;
                return false;
            }
        }

        public bool НапечататьОтчетБезГашения(string ИДУстройства)
        {           
            return PrintXReport(ИДУстройства);
        }

        /// <summary>
        /// A status listed in Errors is passed on as the error code. A status outside the table, or
        /// a short reply, ends in code 500.
        /// </summary>
        public bool PrintXReport(string DeviceID)
        {
            try
            {
                System.IO.Ports.SerialPort Port = Devices[DeviceID];

                //отправляем команду
                byte[] Input = Interface.CommandGenerator.GetCommand(Interface.Command.PrintXReport);
                Port.Write(Input, 0, Input.Length);

                byte[] Output = Interface.PortHelper.ReadResponse(Port);
                if (Output[0] == 0)                
                    return true;                
                else if (Errors.ContainsKey(Output[0]))
                {
                    ErrorCode = Output[0];
                    return false;
                }

                throw new Exception();
            }
            catch (Exception)
            {
                ErrorCode = 500;
                return false;
            }
        }

        public bool ПолучитьТекущееСостояние(string ИДУстройства, ref int НомерЧека, ref int НомерСмены, ref int СтатусСмены, ref string ПараметрыСостояния)
        {                                     
            return GetCurrentStatus(ИДУстройства, ref НомерЧека, ref НомерСмены, ref СтатусСмены, ref ПараметрыСостояния);
        }

        /// <summary>
        /// Every nonzero status becomes code 500. On success, three two-byte big-endian numbers are
        /// decoded, followed by free text.
        /// </summary>
        public bool GetCurrentStatus(string DeviceID, ref int CheckNumber, ref int SessionNumber, ref int SessionState, ref string StatusParameters)
        {
            try
            {
                System.IO.Ports.SerialPort Port = Devices[DeviceID];

                //отправляем команду
                byte[] Input = Interface.CommandGenerator.GetCommand(Interface.Command.GetStatus);
                Port.Write(Input, 0, Input.Length);

                byte[] Output = Interface.PortHelper.ReadResponse(Port);
                if (Output[0] == 0)
                {
                    // Shift, check and shift state occupy reply bytes 1 to 2, 3 to 4 and 5 to 6.
                    // For example, state bytes 00 01 give 1.
                    SessionNumber = Output[1] << 8;
                    SessionNumber = SessionNumber + Output[2];
                    CheckNumber = Output[3] << 8;
                    CheckNumber = CheckNumber + Output[4];
                    SessionState = Output[5] << 8;
                    SessionState = SessionState + Output[6];

                    // Everything from byte 7 onward is returned as 1251-decoded text. A reply of
                    // exactly seven bytes yields an empty string.
                    List<byte> RD = new List<byte>();
                    for (int i = 7; i < Output.Length; i++)
                        RD.Add(Output[i]);

                    StatusParameters = System.Text.Encoding.GetEncoding(1251).GetString(RD.ToArray());
                    return true;
                }
                throw new Exception();
            }
            catch (Exception)
            {
                ErrorCode = 500;
                return false;
            }
        }

        public bool ОтчетОТекущемСостоянииРасчетов(string ИДУстройства)
        {           
            return ReportCurrentStatusOfSettlements(ИДУстройства);
        }

        /// <summary>
        /// Follows the same send, read and error mapping as PrintXReport, using the settlements
        /// report command.
        /// </summary>
        public bool ReportCurrentStatusOfSettlements(string DeviceID)
        {
            try
            {
                System.IO.Ports.SerialPort Port = Devices[DeviceID];

                //отправляем команду
                byte[] Input = Interface.CommandGenerator.GetCommand(Interface.Command.PrintSettlementsReport);
                Port.Write(Input, 0, Input.Length);

                byte[] Output = Interface.PortHelper.ReadResponse(Port);
                if (Output[0] == 0)                
                    return true;                
                else if (Errors.ContainsKey(Output[0]))
                {
                    ErrorCode = Output[0];
                    return false;
                }

                throw new Exception();
            }
            catch (Exception)
            {
                ErrorCode = 500;
                return false;
            }
        }

        public bool ОткрытьДенежныйЯщик(string ИДУстройства)
        {                
            return OpenCashDrawer(ИДУстройства);
        }

        /// <summary>
        /// Any nonzero status becomes code 500, without the Errors lookup that the report methods
        /// use.
        /// </summary>
        public bool OpenCashDrawer(string DeviceID)
        {
            try
            {
                System.IO.Ports.SerialPort Port = Devices[DeviceID];

                byte[] Input = Interface.CommandGenerator.GetCommand(Interface.Command.OpenCashDrawer);
                Port.Write(Input, 0, Input.Length);
                byte[] Output = Interface.PortHelper.ReadResponse(Port);
                if (Output[0] == 0)
                    return true;
                throw new Exception();
            }
            catch (Exception)
            {
                ErrorCode = 500;
                return false;
            }
        }

        public bool ПолучитьШиринуСтроки(string ИДУстройства, ref int ШиринаСтроки)
        {            
            return GetLineLength(ИДУстройства, ref ШиринаСтроки);
        }


        /// <summary>
        /// Always reports 32 characters without contacting the device. DeviceID is not used.
        /// </summary>
        public bool GetLineLength(string DeviceID, ref int LineLength)
        {
            LineLength = 32;
            return true;
        }
        



        #endregion

    }
}
