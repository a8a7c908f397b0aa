/*
 * Holds an RSA private key as nine integers in a fixed order: version, modulus, public exponent,
 * private exponent, two primes, two CRT exponents and coefficient. An optional tenth element may
 * follow. It starts empty for parsing through the c_WGA callbacks, or is built from .NET
 * RSAParameters or from two length-prefixed SSH-style blobs. c_YFA turns it back into
 * RSAParameters, and c_FHA writes the same order out.
 */
using System;
using System.IO;
using System.Security.Cryptography;

class c_Q7B : c_WGA
{
	readonly c_AEA privateExponent;
	readonly c_AEA exponent1;
	readonly c_AEA exponent2;
	readonly c_AEA publicExponent;
	readonly c_AEA coefficient;
	readonly c_AEA modulus;
	/// <summary>
	/// Set once the ninth element, the coefficient, is requested during parsing. c_H0 rejects a key
	/// that never got that far.
	/// </summary>
	bool complete;
	/// <summary>
	/// Stays null unless a tenth element appears, and its presence decides whether c_FHA writes
	/// nine or ten elements.
	/// </summary>
	c_LDA otherPrimeInfos;
	readonly c_AEA prime1;
	readonly c_AEA prime2;
	readonly c_AEA version;

	public c_Q7B()
	{
		this.version = new c_AEA();
		this.modulus = new c_AEA();
		this.publicExponent = new c_AEA();
		this.privateExponent = new c_AEA();
		this.prime1 = new c_AEA();
		this.prime2 = new c_AEA();
		this.exponent1 = new c_AEA();
		this.exponent2 = new c_AEA();
		this.coefficient = new c_AEA();
	}

	public c_Q7B(RSAParameters parameters)
	{
		this.version = new c_AEA(0);
		this.modulus = new c_AEA(parameters.Modulus, false);
		this.publicExponent = new c_AEA(parameters.Exponent, false);
		this.privateExponent = new c_AEA(parameters.D, false);
		this.prime1 = new c_AEA(parameters.P, false);
		this.prime2 = new c_AEA(parameters.Q, false);
		this.exponent1 = new c_AEA(parameters.DP, false);
		this.exponent2 = new c_AEA(parameters.DQ, false);
		this.coefficient = new c_AEA(parameters.InverseQ, false);
	}

	/// <summary>
	/// The public blob holds the "ssh-rsa" name, then the public exponent, then the modulus. The
	/// private blob holds d, p, q and iqmp. Neither blob carries the CRT exponents, so they are
	/// computed below.
	/// </summary>
	internal c_Q7B(BinaryReader publicReader, BinaryReader privateReader)
	{
		byte[] bytes = c_Q7B.ReadBlock(publicReader);
		if (bytes.Length != 7 || c_Q6.c_E7.GetString(bytes, 0, bytes.Length) != "ssh-rsa")
			throw new CryptographicException("Invalid RSA private key.");
		byte[] publicExponent = c_Q7B.ReadBlock(publicReader);
		byte[] modulus = c_Q7B.ReadBlock(publicReader);
		byte[] d = c_Q7B.ReadBlock(privateReader);
		byte[] p = c_Q7B.ReadBlock(privateReader);
		byte[] q = c_Q7B.ReadBlock(privateReader);
		byte[] iqmp = c_Q7B.ReadBlock(privateReader);
		this.version = new c_AEA(0);
		this.modulus = new c_AEA(modulus, false);
		this.publicExponent = new c_AEA(publicExponent, false);
		this.privateExponent = new c_AEA(d, false);
		this.prime1 = new c_AEA(p, false);
		this.prime2 = new c_AEA(q, false);
		this.coefficient = new c_AEA(iqmp, false);
		// dp = d mod (p−1) and dq = d mod (q−1). For example, p=11, q=13, d=103 gives dp = 103 mod
		// 10 = 3 and dq = 103 mod 12 = 7.
		c_XEA pMinusOne = new c_XEA(p, false) - (c_XEA)1;
		c_XEA qMinusOne = new c_XEA(q, false) - (c_XEA)1;
		c_XEA exponentValue = new c_XEA(d, false);
		c_XEA dp = exponentValue % pMinusOne;
		c_XEA dq = exponentValue % qMinusOne;
		this.exponent1 = new c_AEA(dp.c_YEA(false), false);
		this.exponent2 = new c_AEA(dq.c_YEA(false), false);
	}

	public RSAParameters c_YFA()
	{
		RSAParameters parameters = new RSAParameters();
		parameters.Modulus = c_AEA.c_BFA(this.modulus.c_OMA);
		// The modulus byte length sets the sizes passed to c_AEA.c_BFA: D is sized against it and
		// the five CRT values against half of it. A 256-byte modulus gives 128 for P, Q, DP, DQ
		// and InverseQ.
		int size = parameters.Modulus.Length;
		parameters.Exponent = c_AEA.c_BFA(this.publicExponent.c_OMA);
		parameters.D = c_AEA.c_BFA(this.privateExponent.c_OMA, size, size + 1);
		size /= 2;
		parameters.P = c_AEA.c_BFA(this.prime1.c_OMA, size, size + 1);
		parameters.Q = c_AEA.c_BFA(this.prime2.c_OMA, size, size + 1);
		parameters.DP = c_AEA.c_BFA(this.exponent1.c_OMA, size, size + 1);
		parameters.DQ = c_AEA.c_BFA(this.exponent2.c_OMA, size, size + 1);
		parameters.InverseQ = c_AEA.c_BFA(this.coefficient.c_OMA, size, size + 1);
		return parameters;
	}

	/// <summary>
	/// Reads a 4-byte big-endian length and then that many bytes, for example 00 00 00 07 followed
	/// by the seven bytes of "ssh-rsa". On little-endian hosts the length bytes are reversed before
	/// BitConverter reads them.
	/// </summary>
	static byte[] ReadBlock(BinaryReader reader)
	{
		byte[] array = reader.ReadBytes(4);
		if (BitConverter.IsLittleEndian)
		{
			Array.Reverse(array, 0, array.Length);
		}
		int count = BitConverter.ToInt32(array, 0);
		return reader.ReadBytes(count);
	}

	void c_WGA.c_YGA(c_XGA tag, bool constructed, int index)
	{
		c_MEA.c_ARA(c_XGA.c_ZQA, tag, constructed);
	}

	c_WGA c_WGA.c_ZGA(c_XGA tag, bool constructed, int index)
	{
		// The index is the element's position inside the key. Each of the first nine returns the
		// preallocated field, so parsing fills the same objects the constructors set up.
		switch (index)
		{
		case 0:
			return this.version;
		case 1:
			return this.modulus;
		case 2:
			return this.publicExponent;
		case 3:
			return this.privateExponent;
		case 4:
			return this.prime1;
		case 5:
			return this.prime2;
		case 6:
			return this.exponent1;
		case 7:
			return this.exponent2;
		case 8:
			this.complete = true;
			return this.coefficient;
		case 9:
			// A tenth element gets a fresh holder, and any later index returns null.
			this.otherPrimeInfos = new c_LDA();
			return this.otherPrimeInfos;
		default:
			return null;
		}
	}

	void c_WGA.c_H0()
	{
		if (!this.complete)
			throw new CryptographicException("Invalid RsaPrivateKey.");
	}

	/// <summary>
	/// This type keeps no raw content of its own; its values live in the child objects handed out
	/// by c_ZGA.
	/// </summary>
	void c_WGA.c_AHA(byte[] buffer, int offset, int count)
	{
	}

	/// <summary>
	/// Writes the elements in the same order c_ZGA reads them, adding otherPrimeInfos as a tenth
	/// only when parsing created it.
	/// </summary>
	public void c_FHA(c_BHA writer)
	{
		if (this.otherPrimeInfos == null)
		{
			c_BHA target = writer;
			c_WGA[] array = new c_WGA[9];
			array[0] = this.version;
			array[1] = this.modulus;
			array[2] = this.publicExponent;
			array[3] = this.privateExponent;
			array[4] = this.prime1;
			array[5] = this.prime2;
			array[6] = this.exponent1;
			array[7] = this.exponent2;
			array[8] = this.coefficient;
			target.c_CRA(array);
			return;
		}
		c_BHA output = writer;
		c_WGA[] array2 = new c_WGA[10];
		array2[0] = this.version;
		array2[1] = this.modulus;
		array2[2] = this.publicExponent;
		array2[3] = this.privateExponent;
		array2[4] = this.prime1;
		array2[5] = this.prime2;
		array2[6] = this.exponent1;
		array2[7] = this.exponent2;
		array2[8] = this.coefficient;
		array2[9] = this.otherPrimeInfos;
		output.c_CRA(array2);
	}
}
