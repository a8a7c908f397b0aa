/*
 * Holds an RSA public key as modulus then public exponent, filled either from RSAParameters or
 * through the c_WGA parsing callbacks. c_YFA converts it back, and c_FHA writes it in the same
 * order.
 */
using System.Security.Cryptography;

class c_XFA : c_WGA
{
	bool complete;
	readonly c_AEA publicExponent = new c_AEA();
	readonly c_AEA modulus = new c_AEA();

	public c_XFA()
	{
	}

	public c_XFA(RSAParameters parameters)
	{
		this.modulus = new c_AEA(parameters.Modulus, false);
		this.publicExponent = new c_AEA(parameters.Exponent, false);
	}

	public RSAParameters c_YFA()
	{
		return new RSAParameters
		{
			Modulus = c_AEA.c_BFA(this.modulus.c_OMA),
			Exponent = c_AEA.c_BFA(this.publicExponent.c_OMA)
		};
	}

	void c_WGA.c_YGA(c_XGA tag, bool constructed, int index)
	{
		c_MEA.c_ARA(c_XGA.c_ZQA, tag, constructed);
	}

	/// <summary>
	/// Index 0 is the modulus and index 1 the exponent. Reaching index 1 marks the key complete,
	/// which c_H0 requires.
	/// </summary>
	c_WGA c_WGA.c_ZGA(c_XGA tag, bool constructed, int index)
	{
		if (index == 0)
		{
			return this.modulus;
		}
		if (index != 1)
		{
			return null;
		}
		this.complete = true;
		return this.publicExponent;
	}

	void c_WGA.c_H0()
	{
		if (!this.complete)
			throw new CryptographicException("Invalid RsaPublicKey.");
	}

	void c_WGA.c_AHA(byte[] buffer, int offset, int count)
	{
	}

	public void c_FHA(c_BHA writer)
	{
		c_BHA target = writer;
		c_WGA[] array = new c_WGA[2];
		array[0] = this.modulus;
		array[1] = this.publicExponent;
		target.c_CRA(array);
	}
}
