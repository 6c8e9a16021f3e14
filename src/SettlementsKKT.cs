/////////////////////////////////////////////////////////////////////////////
//
//  Глобальные интерфейсные функции 1С:Предприятие 8.
//
//  Модуль реализации поддержки подключаемого оборудования драйвера.
//  Драйвер предназначен для работы с фискальнымми регистраторами.
//
/////////////////////////////////////////////////////////////////////////////

using System;
using System.Runtime.InteropServices;

/////////////////////////////////////////////////////////////////////////////

[Guid("AB634001-F13D-11d0-A459-004095E1DAEA")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IInitDone
{
	/// <summary>
	/// Init receives the host's connection object marshalled as an IDispatch pointer, so the callee
	/// sees a late-bound automation object and not a typed .NET reference.
	/// </summary>
	void Init([MarshalAs(UnmanagedType.IDispatch)]Object connection);
	void Done();
	/// <summary>
	/// The array is marshalled as a SAFEARRAY of VARIANTs and passed by ref, so the callee can fill
	/// its elements or hand back a different array.
	/// </summary>
	void GetInfo([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)]ref Object[] info);
}

/////////////////////////////////////////////////////////////////////////////

[Guid("ab634004-f13d-11d0-a459-004095e1daea")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IAsyncEvent
{
	void SetEventBufferDepth(int depth);
	/// <summary>
	/// The setter takes a 32-bit int but this getter writes a 64-bit value through ref, so the two
	/// depth declarations must not be unified without changing the binary signature.
	/// </summary>
	void GetEventBufferDepth(ref System.Int64 depth);
	/// <summary>
	/// All three arguments cross the COM boundary as BSTRs.
	/// </summary>
	void ExternalEvent([MarshalAs(UnmanagedType.BStr)]string source,
					[MarshalAs(UnmanagedType.BStr)]string message,
					[MarshalAs(UnmanagedType.BStr)]string data	);
	void CleanBuffer();
}

/////////////////////////////////////////////////////////////////////////////

[Guid("AB634005-F13D-11D0-A459-004095E1DAEA")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IStatusLine
{
	/// <summary>
	/// The status text is marshalled as a BSTR.
	/// </summary>
	void SetStatusLine([MarshalAs(UnmanagedType.BStr)]string bstrStatusLine);
	void ResetStatusLine();
}

/////////////////////////////////////////////////////////////////////////////

namespace CalriMex
{
	/// <summary>
	/// Because the interface derives from IUnknown, callers reach each method by its vtable slot,
	/// so declaration order is part of the binary contract; inserting, removing or reordering a
	/// member shifts every later slot.
	/// </summary>
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IMyComponent
	{
		
		/////////////////////////////////////////////////////////////////////
		//	Стандартные методы драйвера подключаемого оборудования
		/////////////////////////////////////////////////////////////////////

		String  ПолучитьНомерВерсии();
		String  GetVersion();
		/// <summary>
		/// Each Russian-named method is followed by an English-named twin with the same parameter
		/// types in the same order; keep the pair in step when editing either one.
		/// </summary>
		Boolean ПолучитьОписание(ref String Наименование, ref String Описание, 
				   ref String ТипОборудования, ref int РевизияИнтерфейса, 
				   ref Boolean ИнтеграционнаяБиблиотека, ref Boolean ОсновнойДрайверУстановлен, 
				   ref String URLСкачивания);
		Boolean GetDescription(ref String Name, ref String Description, 
				   ref String EquipmentType, ref int InterfaceRevision, 
				   ref Boolean IntegrationLibrary, ref Boolean MainDriverInstalled, 
				   ref String DownloadURL);
		/// <summary>
		/// The int result is an error code, and the matching text comes back through the ref
		/// string.
		/// </summary>
		int     ПолучитьОшибку(ref String ОписаниеОшибки);
		int     GetLastError(ref String ErrorDescription);
		Boolean ПолучитьПараметры(ref String ТаблицаПараметров);
		Boolean GetParameters(ref String TableParameters);
		Boolean УстановитьПараметр(String Имя, Object Значение);
		Boolean SetParameter(String Name, Object Value);
		/// <summary>
		/// The device identifier is passed by ref here, so opening can write an identifier back,
		/// while closing and the device operations below take it by value.
		/// </summary>
		Boolean Подключить(ref String ИДУстройства);
		Boolean Open(ref String DeviceID);
		Boolean Отключить(String ИДУстройства);
		Boolean Close(String DeviceID);
		/// <summary>
		/// Both results come back as strings through ref, with the Boolean reporting success.
		/// </summary>
		Boolean ТестУстройства(ref String Описание, ref String АктивированДемоРежим);
		Boolean DeviceTest(ref String Description, ref String DemoModeIsActivated);
		Boolean ПолучитьДополнительныеДействия(ref String ТаблицаДействий);
		Boolean GetAdditionalActions(ref String TableActions);
		Boolean ВыполнитьДополнительноеДействие(String ИмяДействия);
		Boolean DoAdditionalAction(String ActionName);

		/////////////////////////////////////////////////////////////////////
		//	Методы устройства "Электронный кассовый аппарат с открытым интерфейсом",
		//	которые определяются типом оборудования
		/////////////////////////////////////////////////////////////////////

		Boolean ПолучитьПараметрыККТ(String ИДУстройства,
				 ref String ТаблицаПараметровККТ);
		/// <summary>
		/// From here on every method takes the device identifier as its first argument and returns
		/// success as a Boolean, with results in ref parameters.
		/// </summary>
		Boolean GetDataKKT(String DeviceID,
				 ref String TableParametersKKT);
		Boolean ОперацияФН(String ИДУстройства, int ТипОперации,
				 String Кассир, String ПараметрыФискализации);
		Boolean OperationFN(String DeviceID, int OperationType,
				 String CashierName, String ParametersFiscal);
		Boolean ОткрытьСмену(String ИДУстройства, String Кассир,
				 ref int НомерСмены, ref int НомерДокумента);
		Boolean OpenShift(String DeviceID, String CashierName,
				 ref int SessionNumber, ref int DocumentNumber);
		Boolean ЗакрытьСмену(String ИДУстройства, String Кассир,
				 ref int НомерСмены, ref int НомерДокумента);
		Boolean CloseShift(String DeviceID, String CashierName,
				 ref int SessionNumber, ref int DocumentNumber);
		/// <summary>
		/// The flag selects electronic issue; receipt number, shift number, fiscal sign and
		/// check-site address all come back by ref.
		/// </summary>
		Boolean СформироватьЧек(String ИДУстройства, String Кассир,
				 Boolean Электронно, String ДанныеЧека,
				 ref int НомерЧека, ref int НомерСмены,
				 ref String ФискальныйПризнак, ref String АдресСайтаПроверки);
		Boolean ProcessCheck(String DeviceID, String CashierName,
				 Boolean Electronically, String CheckPackage,
				 ref int CheckNumber, ref int SessionNumber,
				 ref String FiscalSign, ref String AddressSiteInspections);
		/// <summary>
		/// The correction variant takes no electronic flag but returns the same four values as an
		/// ordinary receipt.
		/// </summary>
		Boolean СформироватьЧекКоррекции(String ИДУстройства, String Кассир,
				 String ДанныеЧекаКоррекции, ref int НомерЧека, ref int НомерСмены,
				 ref String ФискальныйПризнак, ref String АдресСайтаПроверки);
		Boolean ProcessCorrectionCheck(String DeviceID, String CashierName,
				 String CheckCorrectionPackage, ref int CheckNumber, ref int SessionNumber,
				 ref String FiscalSign, ref String AddressSiteInspections);
		Boolean НапечататьТекстовыйДокумент(String ИДУстройства,
				 String ДанныеДокумента);
		Boolean PrintTextDocument(String DeviceID,
				 String DocumentPackage);
		/// <summary>
		/// The cash amount is a Double, so fractional sums cross the boundary as floating point.
		/// </summary>
		Boolean НапечататьЧекВнесенияВыемки(String ИДУстройства,
				 Double Сумма);
		Boolean CashInOutcome(String DeviceID,
				 Double Amount);
		Boolean НапечататьОтчетБезГашения(String ИДУстройства);
		Boolean PrintXReport(String DeviceID);
		/// <summary>
		/// One call returns the receipt number, the shift number, the shift state code and a
		/// parameter string together.
		/// </summary>
		Boolean ПолучитьТекущееСостояние(String ИДУстройства,
				 ref int НомерЧека, ref int НомерСмены,
				 ref int СтатусСмены, ref String ПараметрыСостояния);
		Boolean GetCurrentStatus(String DeviceID,
				 ref int CheckNumber, ref int SessionNumber,
				 ref int SessionState, ref String StatusParameters);
		Boolean ОтчетОТекущемСостоянииРасчетов(String ИДУстройства);
		Boolean ReportCurrentStatusOfSettlements(String DeviceID);
		Boolean ОткрытьДенежныйЯщик(String ИДУстройства);
		Boolean OpenCashDrawer(String DeviceID);
		/// <summary>
		/// The line width comes back through the ref int, and the Boolean only reports whether the
		/// call succeeded.
		/// </summary>
		Boolean ПолучитьШиринуСтроки(String ИДУстройства,
				 ref int ШиринаСтроки);
		Boolean GetLineLength(String DeviceID,
				 ref int LineLength);
	}
}
