using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Brirero.Parcel.UPSLib
{
	/// <summary>
	/// A native library loaded by path (kernel32 LoadLibrary) that hands out the addresses of its
	/// exports (GetProcAddress) and is released on Dispose (FreeLibrary). Where kernel32 is absent
	/// (Mono on Linux) the constructor throws DllNotFoundException.
	/// </summary>
	internal sealed class UnmanagedLibrary : IDisposable
	{
		private IntPtr _Handle;

		[DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr LoadLibrary(string fileName);

		[DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true)]
		private static extern IntPtr GetProcAddress(IntPtr module, string procName);

		[DllImport("kernel32")]
		private static extern bool FreeLibrary(IntPtr module);

		/// <summary>
		/// Throws Win32Exception when the library cannot be loaded.
		/// </summary>
		public UnmanagedLibrary(string fileName)
		{
			_Handle = LoadLibrary(fileName);
			if (_Handle == IntPtr.Zero)
			{
				throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to load library " + fileName);
			}
		}

		/// <summary>
		/// The address of the named export, or IntPtr.Zero when the library has none.
		/// </summary>
		public IntPtr GetUnmanagedFunctionAddress(string functionName)
			=> GetProcAddress(_Handle, functionName);

		public void Dispose()
		{
			if (_Handle != IntPtr.Zero)
			{
				FreeLibrary(_Handle);
				_Handle = IntPtr.Zero;
			}
		}
	}
}
