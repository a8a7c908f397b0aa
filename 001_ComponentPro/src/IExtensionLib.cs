/*
 * Declares the result-code flags and the COM-visible dual interface, usable both early-bound and
 * through IDispatch, through which an extension library reports its version, errors, alerts,
 * overall result and log, and is reset or disposed.
 */
using System;
using System.Runtime.InteropServices;

//	Summary:	This interface is common to all the "extensible" business logic DLLs.

//--------------------------------------------------------------------------------------------------
[Flags]
public enum ExtensionLibResultCode : uint
{
	/// <summary>
	/// Codes are bit flags, so one result can carry a severity and a category together, e.g. Error
	/// | Network is 0x22; Success is zero, so it is the value with no bit set and a bitwise AND
	/// test against it is always zero.
	/// </summary>
	Success = 0x00000000,
	Failure = 0x00000001,
	Error = 0x00000002,
	Alert = 0x00000004,
	InternalException = 0x00000008,

	InvalidData          = 0x00000010,
	Network              = 0x00000020,
	Authentication       = 0x00000040,
	WebService           = 0x00000080,
	LocalDevice          = 0x00000100,
	UserAccountPermissions = 0x00000200,
	AssemblyDependency   = 0x00000400,
	RemoteService        = 0x00000800,
	/// <summary>
	/// Unknown is the top bit, 0x80000000, which fits only because the enum is backed by uint.
	/// </summary>
	Unknown = 0x80000000
}
//--------------------------------------------------------------------------------------------------

[ComVisible(true)]
[Guid("8943F790-3C2E-4F7B-BA31-131B8A946AB0")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
public interface IExtensionLib
{
	string ExtLibVer { get; }

	bool HasError { get; }

	int ErrorCount { get; }

	bool HasAlert { get; }

	int AlertCount { get; }

	string ResultString { get; }

	ExtensionLibResultCode ResultCode { get; }

	bool IsTest { get; set; }

	string TransactionLog { get; }

	string GetErrorString(int errorindex);

	string GetAlertString(int alertindex);

	void Reset();

	void Dispose();
}
//--------------------------------------------------------------------------------------------------
