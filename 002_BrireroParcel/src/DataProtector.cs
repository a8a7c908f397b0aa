/*
 * Encrypts and decrypts strings with AES using one machine-wide key and IV. kpc keeps that pair in
 * machine-scoped isolated storage as two files, algkv\k.dat and algkv\v.dat, each wrapped with
 * DPAPI under LocalMachine scope. DataProtector checks for the pair, retrieves or creates it, and
 * then runs the CryptoStream transform. kpc reports failure by returning false rather than
 * throwing, and DataProtector turns that into InvalidDataException.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Security.Cryptography;

namespace Brirero.Parcel
{
	internal static class kpc
	{
		/// <summary>
		/// This function generates a key and IV pair.
		/// </summary>
		public static bool generate(out byte[] k, out byte[] v)
		{
			// Aes.Create fills Key and IV with random values, a 32-byte key and 16-byte IV at the
			// default 256-bit size. The raw pair is handed back only after both wrapped copies are
			// written.
			using (Aes aes = Aes.Create())
			{
				aes.CreateEncryptor();

				byte[] ekey, eiv;
				try
				{
					ekey = System.Security.Cryptography.ProtectedData.Protect(aes.Key, null, DataProtectionScope.LocalMachine);
				}
				catch
				{
					k = []; v = [];
					return false;
				}

				try
				{
					eiv = System.Security.Cryptography.ProtectedData.Protect(aes.IV, null, DataProtectionScope.LocalMachine);
				}
				catch
				{
					k = []; v = [];
					return false;
				}

				try
				{
					using (IsolatedStorageFile isolated = IsolatedStorageFile.GetMachineStoreForAssembly())
					{
						// Existing files are deleted and recreated, so regenerating replaces the
						// pair, and anything encrypted with the old pair can no longer be
						// decrypted here.
						if (!isolated.DirectoryExists(@"algkv")) { isolated.CreateDirectory(@"algkv"); }
						if (isolated.FileExists(@"algkv\k.dat")) { isolated.DeleteFile(@"algkv\k.dat"); }
						if (isolated.FileExists(@"algkv\v.dat")) { isolated.DeleteFile(@"algkv\v.dat"); }

						using (IsolatedStorageFileStream stream = isolated.CreateFile(@"algkv\k.dat"))
						{
							stream.Write(ekey, 0, ekey.Length);
						}
						Array.Clear(ekey, 0, ekey.Length);

						using (IsolatedStorageFileStream stream = isolated.CreateFile(@"algkv\v.dat"))
						{
							stream.Write(eiv, 0, eiv.Length);
						}
						Array.Clear(eiv, 0, eiv.Length);
					}
				}
				catch
				{
					k = []; v = [];
					return false;
				}

				k = aes.Key;
				v = aes.IV;
			}

			return true;
		}

		/// <summary>
		/// Produces a fresh key and IV in memory only; unlike generate, nothing is written to
		/// storage.
		/// </summary>
		public static bool genkv(out byte[] k, out byte[] v)
		{
			try
			{
				using (Aes aes = Aes.Create())
				{
					try
					{
						aes.CreateEncryptor();
					}
					catch
					{
						k = [];
						v = [];
						return false;
					}

					k = aes.Key;
					v = aes.IV;
				}
			}
			catch
			{
				k = [];
				v = [];
				return false;
			}

			return true;
		}

		/// <summary>
		/// This function retrieves a key and IV pair.
		/// </summary>
		public static bool retrieve(out byte[] k, out byte[] v)
		{
			byte[] ekey = [], eiv = [];

			try
			{
				using (IsolatedStorageFile isolated = IsolatedStorageFile.GetMachineStoreForAssembly())
				{
					// load key
					if (isolated.FileExists(@"algkv\k.dat"))
					{
						using (IsolatedStorageFileStream stream = isolated.OpenFile(@"algkv\k.dat", FileMode.Open))
						{
							ekey = new byte[stream.Length];
							stream.Read(ekey, 0, (int)stream.Length);
						}
					}

					// load IV
					if (isolated.FileExists(@"algkv\v.dat"))
					{
						using (IsolatedStorageFileStream stream = isolated.OpenFile(@"algkv\v.dat", FileMode.Open))
						{
							eiv= new byte[stream.Length];
							stream.Read(eiv, 0, (int)stream.Length);
						}
					}
				}
			}
			catch
			{
				k = [];
				v = [];
				return false;
			}

			// A missing or empty file leaves its buffer empty, which is reported as failure rather
			// than thrown.
			if (ekey.Length == 0 || eiv.Length == 0)
			{
				k = [];
				v = [];
				return false;
			}

			try
			{
				k = System.Security.Cryptography.ProtectedData.Unprotect(ekey, null, DataProtectionScope.LocalMachine);
			}
			catch
			{
				k = [];
				v = [];
				return false;
			}

			try
			{
				v = System.Security.Cryptography.ProtectedData.Unprotect(eiv, null, DataProtectionScope.LocalMachine);
			}
			catch
			{
				k = [];
				v = [];
				return false;
			}

			return true;
		}

		/// <summary>
		/// This function checks if the key/IV pair exists.
		/// </summary>
		public static bool check(out bool st)
		{
			// Returns false only when storage access throws. st is true only when both files exist
			// with a positive length, so a zero-byte k.dat gives true with st false.
			long keyBytes = -1, vBytes = -1;

			try
			{
				using (IsolatedStorageFile isolated = IsolatedStorageFile.GetMachineStoreForAssembly())
				{
					if (isolated.FileExists(@"algkv\k.dat"))
					{
						using (IsolatedStorageFileStream stream = isolated.OpenFile(@"algkv\k.dat", FileMode.Open))
						{
							keyBytes = stream.Length;
						}
					}

					if (isolated.FileExists(@"algkv\v.dat"))
					{
						using (IsolatedStorageFileStream stream = isolated.OpenFile(@"algkv\v.dat", FileMode.Open))
						{
							vBytes = stream.Length;
						}
					}
				}
			}
			catch
			{
				st = false;
				return false;
			}

			if(keyBytes > 0 && vBytes > 0) { st = true; } else { st = false; }
			return true;
		}
	}

	internal static class DataProtector
	{
		public static byte[] protect_string (string t1)
		{
			// When the pair is incomplete, generate runs and overwrites both files; for example, a
			// lone surviving v.dat is replaced along with a new k.dat.
			if (!kpc.check(out bool kExist)) { throw new InvalidDataException(); }

			byte[] k1, v1;
			if (kExist)
			{
				if (!kpc.retrieve(out k1, out v1)) { throw new InvalidDataException(); }
			}
			else
			{
				if (!kpc.generate(out k1, out v1)) { throw new InvalidDataException(); }
			}

			return clamp_string(t1, k1, v1);
		}

		public static string unprotect_string(byte[] t1)
		{
			if (!kpc.check(out bool kExist)) { throw new InvalidDataException(); }

			byte[] k1, v1;
			if (kExist)
			{
				if (!kpc.retrieve(out k1, out v1)) { throw new InvalidDataException(); }
			}
			else
			{
				// Decryption never creates a pair, because a new one could not decrypt data made
				// with the previous pair.
				throw new InvalidDataException();
			}

			var dm = unclamp_string(t1, k1, v1);
			return dm;
		}

		private static byte[] clamp_string (string t1, byte[] k1, byte[] v1)
		{
			if (t1 == null || t1.Length <= 0) { throw new ArgumentNullException("t1"); }
			if (k1 == null || k1.Length == 0) { throw new ArgumentNullException("k1"); }
			if (v1 == null || v1.Length == 0) { throw new ArgumentNullException("v1"); }

			using(Aes aesAlg = Aes.Create())
			{
				aesAlg.Key = k1;
				aesAlg.IV = v1;

				// Aes.Create defaults to CBC with PKCS7 padding, so output length rounds up to the
				// next 16 bytes: 5 UTF-8 bytes give 16, and 16 bytes give 32.
				var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

				using (MemoryStream msEncrypt = new MemoryStream())
				{
					using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
					{
						// StreamWriter writes UTF-8, and disposing it flushes and closes the
						// CryptoStream, which emits the final padded block. ToArray must therefore
						// come after this block; MemoryStream.ToArray still works on the closed
						// stream.
						using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
						{
							swEncrypt.Write(t1);
						}

						return msEncrypt.ToArray();
					}
				}
			}
		}
		/// <summary>
		/// Reverses clamp_string with the same key and IV. A truncated input or a different key
		/// will typically fail the padding check and throw CryptographicException to the caller.
		/// </summary>
		private static string unclamp_string(byte[] t1, byte[] k1, byte[] v1)
		{
			if (t1 == null || t1.Length == 0) { throw new ArgumentNullException("t1"); }
			if (k1 == null || k1.Length == 0) { throw new ArgumentNullException("k1"); }
			if (v1 == null || v1.Length == 0) { throw new ArgumentNullException("v1"); }

			string? ret = null;
			using (Aes aesAlg = Aes.Create())
			{
				aesAlg.Key = k1;
				aesAlg.IV = v1;

				var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

				using (MemoryStream msDecrypt = new MemoryStream(t1))
				{
					using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
					{
						using (StreamReader srDecrypt = new StreamReader(csDecrypt))
						{
							ret = srDecrypt.ReadToEnd();
						}
					}
				}
			}

			return ret;
		}
	}
}
