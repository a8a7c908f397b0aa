using System;
using System.Collections.Generic;
using Brirero.Parcel;

/// <summary>
/// Common plumbing of every extension library: the IExtensionLib members, the error and alert
/// lists, the result code and string, the test flag, the transaction log and the dispose pattern.
/// </summary>
public abstract class ExtensionLibBase : IExtensionLib, IDisposable
{
	/// <summary>
	/// Code given to errors and alerts the library raises itself, without a service code.
	/// </summary>
	private const string INTERNAL_CODE = "INTERNAL";

	private readonly List<CommonError> _Errors = new List<CommonError>();
	private readonly List<CommonAlert> _Alerts = new List<CommonAlert>();

	protected ExtensionLibResultCode _ResultCode = ExtensionLibResultCode.Success;
	protected string _ResultString = string.Empty;
	protected bool _TestFlag = false;
	protected bool _IsDisposed = false;
	protected TransactionLogger _TransLog = new TransactionLogger();

	#region IExtensionLib
	public string ExtLibVer => ReqExtDefines.GetExtLibVersion();
	public bool HasError => _Errors.Count > 0;
	public int ErrorCount => _Errors.Count;
	public bool HasAlert => _Alerts.Count > 0;
	public int AlertCount => _Alerts.Count;
	public string ResultString => _ResultString;
	public ExtensionLibResultCode ResultCode => _ResultCode;
	public bool IsTest { get => _TestFlag; set => _TestFlag = value; }

	/// <summary>
	/// Everything logged through _TransLog since the object was created; Reset keeps it.
	/// </summary>
	public string TransactionLog => _TransLog.ToString();

	/// <summary>
	/// errorindex is 0-based; an index outside 0..ErrorCount-1 gives an empty string.
	/// </summary>
	public string GetErrorString(int errorindex)
	{
		if (errorindex < 0 || errorindex >= _Errors.Count) { return string.Empty; }
		return _Errors[errorindex].ToString();
	}

	/// <summary>
	/// alertindex is 0-based; an index outside 0..AlertCount-1 gives an empty string.
	/// </summary>
	public string GetAlertString(int alertindex)
	{
		if (alertindex < 0 || alertindex >= _Alerts.Count) { return string.Empty; }
		return _Alerts[alertindex].ToString();
	}

	/// <summary>
	/// Clears errors, alerts and the result. IsTest and the transaction log are kept.
	/// </summary>
	public virtual void Reset()
	{
		_Errors.Clear();
		_Alerts.Clear();
		_ResultCode = ExtensionLibResultCode.Success;
		_ResultString = string.Empty;
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
	#endregion

	protected virtual void Dispose(bool disposing)
	{
		_IsDisposed = true;
	}

	protected void SetResult(ExtensionLibResultCode code, string resultString)
	{
		_ResultCode = code;
		_ResultString = resultString;
	}

	protected string GetNewTransactionID()
		=> Utils.GetRandomHexNumber(10);

	#region Errors and alerts
	protected void SetError(string message)
		=> _Errors.Add(new CommonError(INTERNAL_CODE, message, CommonError.CommonErrorSeverityType.ERROR, null, GetType().Name));

	protected void SetError(string message, Exception ex)
		=> _Errors.Add(new CommonError(ex.HResult.ToString(), message, CommonError.CommonErrorSeverityType.CRITICAL, ex.Message, GetType().Name, ex.Source));

	protected void SetError(string message, object sender, string member)
		=> _Errors.Add(new CommonError(INTERNAL_CODE, message, CommonError.CommonErrorSeverityType.ERROR, null, sender.GetType().Name + ":" + member));

	protected void SetError(string message, Exception ex, object sender, string member)
		=> _Errors.Add(new CommonError(ex.HResult.ToString(), message, CommonError.CommonErrorSeverityType.CRITICAL, ex.Message, sender.GetType().Name + ":" + member, ex.Source));

	protected void SetError(string code, string message, string detail, string source, string element, string transactionid)
		=> _Errors.Add(new CommonError(code, message, CommonError.CommonErrorSeverityType.ERROR, detail, source, element, transactionid));

	protected void SetWarningAlert(string message, string source)
		=> _Alerts.Add(new CommonAlert(INTERNAL_CODE, message, CommonAlert.CommonAlertSeverityType.WARNING, source));

	protected void SetWarningAlert(string message, object sender, string member)
		=> _Alerts.Add(new CommonAlert(INTERNAL_CODE, message, CommonAlert.CommonAlertSeverityType.WARNING, sender.GetType().Name + ":" + member));

	protected void ClearError()
		=> _Errors.Clear();

	/// <summary>
	/// Appends both lists; either may be null.
	/// </summary>
	internal void SetErrorsAndAlerts(List<CommonError> errors, List<CommonAlert> alerts)
	{
		if (errors != null) { _Errors.AddRange(errors); }
		if (alerts != null) { _Alerts.AddRange(alerts); }
	}

	internal void _SetClassErrorProperties(List<CommonError> errors)
		=> _Errors.AddRange(errors);

	internal void _SetClassErrorProperties(CommonError error)
		=> _Errors.Add(error);
	#endregion
}
