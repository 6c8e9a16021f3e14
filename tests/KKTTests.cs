/*
 * Drives the driver against a KKT process started from KKT.exe for each test, so every test begins
 * with counters at zero, no shift open and no registration. The constructor waits for the process
 * to announce COM91 before calling Open, and each check on printed output polls the lines
 * collected in Paper. Dispose closes the driver before killing the process. After a failed call,
 * error checks read the code and text through ПолучитьОшибку.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using CalriMex;
using Xunit;

namespace TORRALINDriverTests
{
    /// <summary>
    /// Задания драйвера с ККТ: каждый тест запускает заменитель ККТ (stubs/KKT) на порту 91.
    /// Процесс тестов запускается с LD_PRELOAD=stubs/ttyioctl.so (см. README).
    /// </summary>
    public class KKTTests : IDisposable
    {
        /// <summary>
        /// {0} is ReasonCode and {1} is AutomaticMode. OrganizationName carries escaped quotes,
        /// which RegistrationReadsBackAsParameterTable expects back intact from the parameter
        /// table.
        /// </summary>
        const string Fiscal = "<ParametersFiscal OrganizationName='ООО &quot;Ромашка&quot;' VATIN='7701234567' AddressSettle='Москва' KKTNumber='1' OFDVATIN='7704211201' OFDOrganizationName='ОФД' TaxVariant='0,1' ReasonCode='{0}' AutomaticMode='{1}' />";
        /// <summary>
        /// {0} is Cash and {1} is CashLessType1; the single position is 2 × 45.50 = 91, so Cash 91
        /// alone pays it exactly.
        /// </summary>
        const string Check = "<CheckPackage><Parameters PaymentType='1' TaxVariant='0' /><Positions><FiscalString Name='Хлеб' Quantity='2' Price='45.50' Amount='91' Tax='10' /></Positions><Payments Cash='{0}' CashLessType1='{1}' /></CheckPackage>";
        /// <summary>
        /// {0} is the barcode type, so one template serves both the accepted and the refused case.
        /// </summary>
        const string Document = "<PrintDocument><Positions><TextString Text='Слип-чек' /><Barcode BarcodeType='{0}' Value='payload' /></Positions></PrintDocument>";

        readonly TORRALINDriver Driver = new TORRALINDriver();
        readonly Process KKT;
        /// <summary>
        /// Output lines arrive on an event thread while assertions read them, hence a concurrent
        /// queue.
        /// </summary>
        readonly ConcurrentQueue<string> Paper = new ConcurrentQueue<string>();
        string DeviceID = string.Empty;
        /// <summary>
        /// By-ref outputs, reused across calls within a test.
        /// </summary>
        int Session, Number;

        public KKTTests()
        {
            // Port 91 makes the process link COM91 in the test's working folder, the same port
            // given to SetParameter below.
            KKT = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KKT.exe") + " 91")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            });
            KKT.OutputDataReceived += (Sender, Line) => { if (Line.Data != null) Paper.Enqueue(Line.Data); };
            KKT.BeginOutputReadLine();
            // The process prints this line only after the link exists, so Open must wait for it.
            Assert.True(Printed("ККТ на COM91"));

            Driver.SetParameter("Port", 91);
            Assert.True(Driver.Open(ref DeviceID));
        }

        public void Dispose()
        {
            Driver.Close(DeviceID);
            KKT.Kill();
            KKT.WaitForExit();
        }

        bool Printed(string Text)
        {
            // Polls for up to 5000 ms and returns false on timeout rather than throwing, so
            // callers wrap it in Assert.True.
            return SpinWait.SpinUntil(() => Paper.Any(x => x.Contains(Text)), 5000);
        }

        void AssertLastError(int Code, string Description)
        {
            string Text = null;
            Assert.Equal(Code, Driver.ПолучитьОшибку(ref Text));
            Assert.Equal(Description, Text);
        }

        [Fact]
        public void TestsDeviceThenClosesAndReopens()
        {
            string Description = null, Demo = null;
            Assert.True(Driver.ТестУстройства(ref Description, ref Demo));
            Assert.Equal("Связь с устройством установлена", Description);

            Assert.True(Driver.Отключить(DeviceID));
            Assert.True(Driver.Подключить(ref DeviceID));
            // After reopening, the device id is expected to be the port name.
            Assert.Equal("COM91", DeviceID);
        }

        [Fact]
        public void RegistrationReadsBackAsParameterTable()
        {
            string Table = null;
            // Operation 1 with ReasonCode 5 and AutomaticMode false is expected to succeed and
            // print the registration report.
            Assert.True(Driver.ОперацияФН(DeviceID, 1, "Иванов", string.Format(Fiscal, 5, "false")));
            Assert.True(Driver.ПолучитьПараметрыККТ(DeviceID, ref Table));

            XElement Parameters = XElement.Parse(Table);
            Assert.Equal("ООО \"Ромашка\"", (string)Parameters.Attribute("OrganizationName"));
            Assert.Equal("0,1", (string)Parameters.Attribute("TaxVariant"));
            Assert.True(Printed("Отчёт о регистрации"));
        }

        [Fact]
        public void OperationFNRefusesAutomatAndReregistrationWithoutReason_ClosesFN()
        {
            // Expected refusals: operation 1 with AutomaticMode true, and operation 2 with
            // ReasonCode 0; both report code 2. Operation 3 then succeeds with no XML at all.
            Assert.False(Driver.OperationFN(DeviceID, 1, "Иванов", string.Format(Fiscal, 0, "true")));
            AssertLastError(2, "Неверные параметры команды");
            Assert.False(Driver.OperationFN(DeviceID, 2, "Иванов", string.Format(Fiscal, 0, "false")));
            AssertLastError(2, "Неверные параметры команды");

            Assert.True(Driver.OperationFN(DeviceID, 3, "Иванов", null));
            Assert.True(Printed("Отчёт о закрытии ФН"));
        }

        [Fact]
        public void OpensAndClosesShift()
        {
            Assert.True(Driver.ОткрытьСмену(DeviceID, "Иванов", ref Session, ref Number));
            // The new process starts at shift 0 and document 0, so opening gives shift 1 and
            // document 1, and closing gives document 2 in the same shift.
            Assert.Equal(1, Session);
            Assert.Equal(1, Number);

            Assert.True(Driver.ЗакрытьСмену(DeviceID, "Иванов", ref Session, ref Number));
            Assert.Equal(1, Session);
            Assert.Equal(2, Number);
        }

        [Fact]
        public void ShiftOpenedTwiceReportsKKTError()
        {
            Assert.True(Driver.OpenShift(DeviceID, "Иванов", ref Session, ref Number));
            Assert.False(Driver.OpenShift(DeviceID, "Иванов", ref Session, ref Number));
            // On a second OpenShift the KKT process answers 0x0A, which is expected back as code
            // 10 with its text.
            AssertLastError(10, "Смена уже откр.");
        }

        [Fact]
        public void CheckStopsAtLicenceKey()
        {
            string Sign = null, Site = null;
            Assert.True(Driver.OpenShift(DeviceID, "Иванов", ref Session, ref Number));

            Assert.False(Driver.СформироватьЧек(DeviceID, "Иванов", false, string.Format(Check, 91, 0), ref Number, ref Session, ref Sign, ref Site));
            // The KKT process divides quantity by 1000 and price and amount by 100, so 2, 45.50
            // and 91 print as 2 x 45.5 = 91.
            Assert.True(Printed("Хлеб: 2 x 45.5 = 91"));
            // CloseCheck is answered with 0x41, that is code 65.
            AssertLastError(0x41, "Неверный ключ");
        }

        [Fact]
        public void CheckNeedsExactlyOneKindOfPayment()
        {
            string Sign = null, Site = null;
            Assert.True(Driver.OpenShift(DeviceID, "Иванов", ref Session, ref Number));

            // Cash 50 plus CashLessType1 41 uses two kinds of payment, so a refusal with code 2 is
            // expected.
            Assert.False(Driver.ProcessCheck(DeviceID, "Иванов", false, string.Format(Check, 50, 41), ref Number, ref Session, ref Sign, ref Site));
            AssertLastError(2, "Неверные параметры команды");

            //чек не открыт на ККТ
            Assert.True(Driver.OpenCashDrawer(DeviceID));
            Assert.True(Printed("Денежный ящик открыт"));
            Assert.DoesNotContain(Paper, x => x.StartsWith("Чек:"));
        }

        [Fact]
        public void PrintsTextDocumentWithQR_RefusesOtherBarcodes()
        {
            // A QR barcode is printed after the text line; EAN13 is expected to be refused with
            // code 2.
            Assert.True(Driver.НапечататьТекстовыйДокумент(DeviceID, string.Format(Document, "QR")));
            Assert.True(Printed("Слип-чек"));
            Assert.True(Printed("[QR] payload"));

            Assert.False(Driver.PrintTextDocument(DeviceID, string.Format(Document, "EAN13")));
            AssertLastError(2, "Неверные параметры команды");
        }

        [Fact]
        public void CashInAndOut()
        {
            Assert.True(Driver.НапечататьЧекВнесенияВыемки(DeviceID, 1000));
            Assert.True(Driver.CashInOutcome(DeviceID, -40.5));
            // 1000 in, then 40.5 out, leaves 959.50 in the drawer.
            Assert.True(Printed("Выплата 40.50, в ящике 959.50"));
        }

        [Fact]
        public void XReportNeedsOpenShift()
        {
            // Before any shift is open, the KKT process answers 6 to the X-report.
            Assert.False(Driver.НапечататьОтчетБезГашения(DeviceID));
            AssertLastError(6, "Смена не открыта");

            Assert.True(Driver.OpenShift(DeviceID, "Иванов", ref Session, ref Number));
            Assert.True(Driver.PrintXReport(DeviceID));
            Assert.True(Printed("X-отчёт: смена 1"));
        }

        [Fact]
        public void ReportsCurrentStatus()
        {
            int State = 0;
            string Status = null;
            Assert.True(Driver.OpenShift(DeviceID, "Иванов", ref Session, ref Number));

            Assert.True(Driver.ПолучитьТекущееСостояние(DeviceID, ref Number, ref Session, ref State, ref Status));
            Assert.Equal(1, Session);
            // State 2 is the value the KKT process sends while a shift is open (1 when closed).
            Assert.Equal(2, State);
            Assert.Equal("Смена открыта", Status);
        }

        [Fact]
        public void PrintsSettlementsReport()
        {
            Assert.True(Driver.ОтчетОТекущемСостоянииРасчетов(DeviceID));
            Assert.True(Printed("Отчёт о текущем состоянии расчётов"));
        }

        [Fact]
        public void OpensCashDrawer()
        {
            Assert.True(Driver.ОткрытьДенежныйЯщик(DeviceID));
            Assert.True(Printed("Денежный ящик открыт"));
        }

        [Fact]
        public void OpenWithoutKKTFails_OtherPortLeavesDevice()
        {
            string OtherID = null;
            TORRALINDriver Other = new TORRALINDriver();
            Other.SetParameter("Port", 92);
            // No process serves port 92, so Open on the second driver is expected to fail with
            // code 500.
            Assert.False(Other.Open(ref OtherID));
            AssertLastError(500, "Ошибка связи с ККТ");

            // The failure on another port must not disturb the device already open on COM91.
            Assert.True(Driver.OpenCashDrawer(DeviceID));
        }
    }
}
