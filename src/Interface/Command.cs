/*
 * One-byte command codes, written as the code byte of every frame and echoed back in the answer;
 * changing a value breaks agreement with the device.
 */
namespace CalriMex.Interface
{
    /// <summary>
    /// Команды ККТ и их коды в кадре
    /// </summary>
    public enum Command : byte
    {
        TestDevice = 0x01,
        GetParametersKKT = 0x02,
        Registration = 0x03,
        CloseFN = 0x04,
        OpenShift = 0x05,
        CloseShift = 0x06,
        OpenCheck = 0x07,
        AddNewString = 0x08,
        CloseCheck = 0x09,
        PrintText = 0x0A,
        PrintQR = 0x0B,
        CashInOutcome = 0x0C,
        PrintXReport = 0x0D,
        GetStatus = 0x0E,
        PrintSettlementsReport = 0x0F,
        OpenCashDrawer = 0x10,
    }
}
