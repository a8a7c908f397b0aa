/*
 * Parses a signed public key and challenge (SPKAC) from bytes and checks it. Parsing fills three
 * parts by index: the signed content, the signature algorithm and the signature. c_H0 requires all
 * three, then parses the signed content again into c_V9B. c_SHA later needs that c_V9B for the
 * public key and the challenge string.
 */
using ComponentPro.Security.Certificates;
using ComponentPro.Security.Cryptography.Pkcs;


class c_SCC : c_WGA
{
	c_LDA publicKeyAndChallenge;
	c_V9B challengeInfo;
	c_FFA signature;
	AlgorithmIdentifier signatureAlgorithm;

	public c_SCC(byte[] data)
	{
		c_MEA.c_LEA(this, data);
	}

	void c_WGA.c_YGA(c_XGA tag, bool constructed, int index)
	{
		c_MEA.c_ARA(c_XGA.c_ZQA, tag, constructed);
	}

	c_WGA c_WGA.c_ZGA(c_XGA tag, bool constructed, int index)
	{
		switch (index)
		{
		case 0:
			this.publicKeyAndChallenge = new c_LDA();
			return this.publicKeyAndChallenge;
		case 1:
			this.signatureAlgorithm = new AlgorithmIdentifier();
			return this.signatureAlgorithm;
		case 2:
			this.signature = new c_FFA();
			return this.signature;
		default:
			return null;
		}
	}

	void c_WGA.c_H0()
	{
		if (this.publicKeyAndChallenge == null)
		{
			throw new System.Security.Cryptography.CryptographicException("Public key and challenge not found in SPKAC.");
		}
		if (this.signatureAlgorithm == null)
		{
			throw new System.Security.Cryptography.CryptographicException("Signature algorithm not found in SPKAC.");
		}
		if (this.signature == null)
		{
			throw new System.Security.Cryptography.CryptographicException("Signature not found in SPKAC.");
		}
		this.challengeInfo = new c_V9B();
		c_MEA.c_LEA(this.challengeInfo, this.publicKeyAndChallenge.c_OMA);
	}

	void c_WGA.c_AHA(byte[] buffer, int offset, int count)
	{
	}

	void c_WGA.c_FHA(c_BHA writer)
	{
		c_BHA target = writer;
		c_WGA[] array = new c_WGA[3];
		array[0] = this.publicKeyAndChallenge;
		array[1] = this.signatureAlgorithm;
		array[2] = this.signature;
		target.c_CRA(array);
	}

	/// <summary>
	/// Hashes the raw signed content with the hash named by the signature algorithm and verifies
	/// the signature against the key carried inside that content. Only after that does it compare
	/// the embedded challenge with the given one by ordinal string equality. A bad signature
	/// returns false before the challenge is looked at.
	/// </summary>
	public bool c_SHA(string challenge)
	{
		SignatureHashAlgorithm signatureHashAlgorithm = signatureAlgorithm.c_PVA();
		AlgorithmIdentifier algorithmIdentifier = AlgorithmIdentifier.c_KQB(signatureHashAlgorithm);
		c_HMB hashAlgorithm = algorithmIdentifier.c_QQB();
		if (hashAlgorithm == null)
		{
			throw new System.Security.Cryptography.CryptographicException("Unsupported hash algorithm.");
		}
		byte[] hashValue = hashAlgorithm.c_TMB(this.publicKeyAndChallenge.c_OMA);
		using (c_KDA rsa = new c_KDA())
		{
			rsa.c_RDA(this.challengeInfo.c_XTB);
			if (!rsa.c_THA(hashValue, signatureHashAlgorithm, this.signature.c_OMA))
			{
				return false;
			}
		}
		return !(this.challengeInfo.c_X9B != challenge);
	}
}
