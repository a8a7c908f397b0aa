using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ComponentPro.Net
{
	/// <summary>
	/// A Kerberos 5 security context of the system's GSS-API library (MIT Kerberos, RFC 2744) for
	/// SSH "gssapi-with-mic": credentials for a user with a password, or from the ticket cache; the
	/// context tokens for a "host@server" target; the MIC. Failures are SecureShellExceptions that
	/// carry the library's own messages.
	/// </summary>
	internal sealed unsafe class GssApi : IDisposable
	{
		private const string c_Library = "libgssapi_krb5.so.2";
		private const uint GSS_S_CONTINUE_NEEDED = 1;
		private const uint GSS_C_MUTUAL_FLAG = 2;
		private const uint GSS_C_INTEG_FLAG = 32;
		private const int GSS_C_INITIATE = 1;
		private const int GSS_C_GSS_CODE = 1;
		private const int GSS_C_MECH_CODE = 2;

		/// <summary>
		/// The Kerberos 5 mechanism, 1.2.840.113554.1.2.2, DER-encoded as SSH sends it (RFC 4462 section 3.2).
		/// </summary>
		internal static readonly byte[] c_Krb5Oid = { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x12, 0x01, 0x02, 0x02 };

		// The OIDs the library takes: the mechanism, GSS_C_NT_USER_NAME (1.2.840.113554.1.2.1.1) and
		// GSS_C_NT_HOSTBASED_SERVICE (1.2.840.113554.1.2.1.4); they live as long as the process.
		private static readonly IntPtr c_Mech = c_Oid(0x02);
		private static readonly IntPtr c_UserName = c_Oid(0x01, 0x01);
		private static readonly IntPtr c_HostService = c_Oid(0x01, 0x04);
		private static readonly IntPtr c_MechSet = c_Set(c_Mech);

		[StructLayout(LayoutKind.Sequential)]
		private struct GssBuffer
		{
			public UIntPtr Length;
			public IntPtr Value;
		}

		private IntPtr _cred;
		private IntPtr _target;
		private IntPtr _context;
		private bool _complete;

		[DllImport(c_Library)]
		private static extern uint gss_import_name(out uint minor, ref GssBuffer name, IntPtr nameType, out IntPtr output);

		[DllImport(c_Library)]
		private static extern uint gss_acquire_cred(out uint minor, IntPtr name, uint time, IntPtr mechs, int usage,
			out IntPtr cred, IntPtr actualMechs, IntPtr timeRec);

		[DllImport(c_Library)]
		private static extern uint gss_acquire_cred_with_password(out uint minor, IntPtr name, ref GssBuffer password, uint time,
			IntPtr mechs, int usage, out IntPtr cred, IntPtr actualMechs, IntPtr timeRec);

		[DllImport(c_Library)]
		private static extern uint gss_inquire_cred(out uint minor, IntPtr cred, out IntPtr name, IntPtr lifetime, IntPtr usage, IntPtr mechs);

		[DllImport(c_Library)]
		private static extern uint gss_display_name(out uint minor, IntPtr name, out GssBuffer output, IntPtr nameType);

		[DllImport(c_Library)]
		private static extern uint gss_init_sec_context(out uint minor, IntPtr cred, ref IntPtr context, IntPtr target, IntPtr mech,
			uint flags, uint time, IntPtr bindings, ref GssBuffer input, IntPtr actualMech, out GssBuffer output, IntPtr retFlags, IntPtr timeRec);

		[DllImport(c_Library)]
		private static extern uint gss_get_mic(out uint minor, IntPtr context, uint qop, ref GssBuffer message, out GssBuffer token);

		[DllImport(c_Library)]
		private static extern uint gss_display_status(out uint minor, uint status, int type, IntPtr mech, ref uint messageContext, out GssBuffer text);

		[DllImport(c_Library)]
		private static extern uint gss_release_buffer(out uint minor, ref GssBuffer buffer);

		[DllImport(c_Library)]
		private static extern uint gss_release_name(out uint minor, ref IntPtr name);

		[DllImport(c_Library)]
		private static extern uint gss_release_cred(out uint minor, ref IntPtr cred);

		[DllImport(c_Library)]
		private static extern uint gss_delete_sec_context(out uint minor, ref IntPtr context, IntPtr token);

		/// <summary>
		/// Acquires credentials to initiate with: for the user with the password (gss_acquire_cred_with_password,
		/// an MIT extension), else from the current ticket cache, for the user when one is named.
		/// </summary>
		internal GssApi(string userName, string password)
		{
			IntPtr name = string.IsNullOrEmpty(userName) ? IntPtr.Zero : c_Import(userName, c_UserName);
			uint major, minor;
			try
			{
				if (password == null)
					major = gss_acquire_cred(out minor, name, 0, c_MechSet, GSS_C_INITIATE, out _cred, IntPtr.Zero, IntPtr.Zero);
				else
				{
					byte[] b = Encoding.UTF8.GetBytes(password);
					fixed (byte* p = b)
					{
						GssBuffer buffer = new GssBuffer { Length = (UIntPtr)b.Length, Value = (IntPtr)p };
						major = gss_acquire_cred_with_password(out minor, name, ref buffer, 0, c_MechSet, GSS_C_INITIATE, out _cred, IntPtr.Zero, IntPtr.Zero);
					}
				}
			}
			finally
			{
				if (name != IntPtr.Zero)
					gss_release_name(out minor, ref name);
			}
			c_Check(major, minor);
		}

		/// <summary>
		/// The name of the credentials' principal, as "user@REALM".
		/// </summary>
		internal string Principal
		{
			get
			{
				uint minor;
				IntPtr name;
				c_Check(gss_inquire_cred(out minor, _cred, out name, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero), minor);
				try
				{
					GssBuffer text;
					c_Check(gss_display_name(out minor, name, out text, IntPtr.Zero), minor);
					return Encoding.UTF8.GetString(c_Take(ref text));
				}
				finally
				{
					gss_release_name(out minor, ref name);
				}
			}
		}

		internal bool IsComplete { get { return _complete; } }

		/// <summary>
		/// One step of gss_init_sec_context towards "host@targetName" with mutual authentication and
		/// integrity: takes the server's token (empty at first) and returns the one to send, which may be empty.
		/// </summary>
		internal byte[] InitContext(string targetName, byte[] token)
		{
			if (_target == IntPtr.Zero)
				_target = c_Import("host@" + targetName, c_HostService);
			uint major, minor;
			GssBuffer output;
			fixed (byte* p = token)
			{
				GssBuffer input = new GssBuffer { Length = (UIntPtr)token.Length, Value = (IntPtr)p };
				major = gss_init_sec_context(out minor, _cred, ref _context, _target, c_Mech, GSS_C_MUTUAL_FLAG | GSS_C_INTEG_FLAG, 0,
					IntPtr.Zero, ref input, IntPtr.Zero, out output, IntPtr.Zero, IntPtr.Zero);
			}
			byte[] result = c_Take(ref output);
			c_Check(major, minor);
			_complete = (major & GSS_S_CONTINUE_NEEDED) == 0;
			return result;
		}

		/// <summary>
		/// The MIC of the established context over the data.
		/// </summary>
		internal byte[] GetMic(byte[] data)
		{
			uint major, minor;
			GssBuffer mic;
			fixed (byte* p = data)
			{
				GssBuffer message = new GssBuffer { Length = (UIntPtr)data.Length, Value = (IntPtr)p };
				major = gss_get_mic(out minor, _context, 0, ref message, out mic);
			}
			c_Check(major, minor);
			return c_Take(ref mic);
		}

		public void Dispose()
		{
			uint minor;
			if (_context != IntPtr.Zero)
				gss_delete_sec_context(out minor, ref _context, IntPtr.Zero);
			if (_target != IntPtr.Zero)
				gss_release_name(out minor, ref _target);
			if (_cred != IntPtr.Zero)
				gss_release_cred(out minor, ref _cred);
		}

		private static IntPtr c_Import(string name, IntPtr nameType)
		{
			byte[] b = Encoding.UTF8.GetBytes(name);
			uint major, minor;
			IntPtr output;
			fixed (byte* p = b)
			{
				GssBuffer buffer = new GssBuffer { Length = (UIntPtr)b.Length, Value = (IntPtr)p };
				major = gss_import_name(out minor, ref buffer, nameType, out output);
			}
			c_Check(major, minor);
			return output;
		}

		/// <summary>
		/// Copies a buffer the library returned and releases it.
		/// </summary>
		private static byte[] c_Take(ref GssBuffer buffer)
		{
			byte[] b = new byte[(int)buffer.Length];
			if (b.Length > 0)
				Marshal.Copy(buffer.Value, b, 0, b.Length);
			uint minor;
			gss_release_buffer(out minor, ref buffer);
			return b;
		}

		/// <summary>
		/// Throws when the major status is an error (a calling or routine error), with the library's
		/// texts for the major and the Kerberos minor status.
		/// </summary>
		private static void c_Check(uint major, uint minor)
		{
			if ((major & 0xFFFF0000) == 0)
				return;
			string text = c_Status(major, GSS_C_GSS_CODE);
			if (minor != 0)
				text += " " + c_Status(minor, GSS_C_MECH_CODE);
			throw new SecureShellException("GSSAPI authentication failed: " + text, null, SecureShellExceptionStatus.AuthenticationFailed, false, "14");
		}

		private static string c_Status(uint status, int type)
		{
			StringBuilder text = new StringBuilder();
			uint context = 0, minor;
			do
			{
				GssBuffer message;
				if ((gss_display_status(out minor, status, type, type == GSS_C_MECH_CODE ? c_Mech : IntPtr.Zero, ref context, out message) & 0xFFFF0000) != 0)
					break;
				text.Append(Encoding.UTF8.GetString(c_Take(ref message)).TrimEnd('.', ' ')).Append(". ");
			}
			while (context != 0);
			return text.ToString().TrimEnd();
		}

		/// <summary>
		/// A gss_OID_desc in unmanaged memory for 1.2.840.113554.1.2 followed by the arcs given.
		/// </summary>
		private static IntPtr c_Oid(params byte[] arcs)
		{
			byte[] b = new byte[8 + arcs.Length];
			new byte[] { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x12, 0x01, 0x02 }.CopyTo(b, 0);
			arcs.CopyTo(b, 8);
			IntPtr elements = Marshal.AllocHGlobal(b.Length);
			Marshal.Copy(b, 0, elements, b.Length);
			IntPtr oid = Marshal.AllocHGlobal(2 * IntPtr.Size);
			Marshal.WriteInt32(oid, b.Length);
			Marshal.WriteIntPtr(oid, IntPtr.Size, elements);
			return oid;
		}

		/// <summary>
		/// A gss_OID_set_desc in unmanaged memory that holds the one OID.
		/// </summary>
		private static IntPtr c_Set(IntPtr oid)
		{
			IntPtr set = Marshal.AllocHGlobal(2 * IntPtr.Size);
			Marshal.WriteIntPtr(set, 0, (IntPtr)1);
			Marshal.WriteIntPtr(set, IntPtr.Size, oid);
			return set;
		}
	}
}
