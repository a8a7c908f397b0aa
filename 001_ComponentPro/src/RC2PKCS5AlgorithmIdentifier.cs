/*
 * Holds a pair of algorithm identifiers, one for key derivation and one for the encryption scheme,
 * and implements Asn1Type so a BER decoder can fill them by index and an encoder can write them as
 * two elements in a fixed order. Decoding creates each child through c_ZGA, and c_H0 then rejects
 * the result if either child is still missing.
 */
using ComponentPro.IO;
using ComponentPro.Security.Cryptography;
using ComponentPro.Security.Cryptography.Pkcs;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Asn1Type = c_WGA;
using Asn1BerDecodingBuffer = c_XGA;
using Asn1BerEncodingBuffer = c_BHA;
using Asn1Helper = c_MEA;

internal class RC2PKCS5AlgorithmIdentifier : Asn1Type
{
    // Fields
    private AlgorithmIdentifier encryptionScheme;
    private AlgorithmIdentifier keyDerivationAlgorithm;

    // Methods
    public RC2PKCS5AlgorithmIdentifier()
    {
    }

    public RC2PKCS5AlgorithmIdentifier(AlgorithmIdentifier keyDerivation, AlgorithmIdentifier encryptionScheme)
    {
        this.keyDerivationAlgorithm = keyDerivation;
        this.encryptionScheme = encryptionScheme;
    }

    void Asn1Type.c_YGA(Asn1BerDecodingBuffer berBuffer, bool explicitTagging, int nUnusedBit)
    {
        Asn1Helper.c_ARA(Asn1BerDecodingBuffer.c_ZQA, berBuffer, explicitTagging);
    }

    /// <summary>
    /// Index 0 yields a fresh key derivation identifier and index 1 a fresh encryption scheme one,
    /// so this order must match the order written in c_FHA; any other index returns null.
    /// </summary>
    Asn1Type Asn1Type.c_ZGA(Asn1BerDecodingBuffer berBuffer, bool explicitTagging, int index)
    {
        switch (index)
        {
            case 0:
                this.keyDerivationAlgorithm = new AlgorithmIdentifier();
                return this.keyDerivationAlgorithm;
            case 1:
                this.encryptionScheme = new AlgorithmIdentifier();
                return this.encryptionScheme;
            default:
                return null;
        }
    }

    /// <summary>
    /// Throws CryptographicException when either field is null, which also happens after the
    /// parameterless constructor if nothing was decoded.
    /// </summary>
    void Asn1Type.c_H0()
    {
        if (this.keyDerivationAlgorithm == null)
        {
            throw new CryptographicException("Key derivation algorithm not found in PBES2Parameters.");
        }
        if (this.encryptionScheme == null)
        {
            throw new CryptographicException("Key encryption algorithm not found in PBES2Parameters.");
        }
    }

    void Asn1Type.c_AHA(byte[] data, int offset, int length)
    {
    }

    void Asn1Type.c_FHA(Asn1BerEncodingBuffer berBuffer)
    {
        Asn1Type[] identifierArray = new Asn1Type[2];
        identifierArray[0] = this.keyDerivationAlgorithm;
        identifierArray[1] = this.encryptionScheme;
        berBuffer.c_CRA(identifierArray);
    }

    /// <summary>
    /// Returns the encryption scheme field, not a separately stored key encryption value.
    /// </summary>
    public AlgorithmIdentifier KeyEncryptionAlgorithm
    {
        get
        {
            return this.encryptionScheme;
        }
    }

    public AlgorithmIdentifier KeyDerivationAlgorithm
    {
        get
        {
            return this.keyDerivationAlgorithm;
        }
    }
}
