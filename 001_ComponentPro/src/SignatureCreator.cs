using System;
using ComponentPro.Security.Certificates;
using ComponentPro.Security.Cryptography.Pkcs;

//
internal class SignatureCreator
{
    // the algorithm identifier
    private readonly AlgorithmIdentifier algorithm;

    // the key (either this one or the certificate must be specified)
    private readonly c_KDA key;

    // the certificate (either this one or the key must be specified)
    private readonly c_W5 certificate;

    // the constructor
    private SignatureCreator(SignatureHashAlgorithm hashAlgorithm, KeyAlgorithm keyAlgorithm)
    {
        // The algorithm identifier combines the hash and key algorithms. Every constructor fixes
        // both of them before storing a key or certificate.
        this.algorithm = AlgorithmIdentifier.c_LQB(hashAlgorithm, keyAlgorithm);
    }

    // the constructor
    public SignatureCreator(SignatureHashAlgorithm hashAlgorithm, c_KDA key)
        : this(hashAlgorithm, GetKeyAlgorithm(key))
    {
        // save the key
        this.key = key;
    }

    // the constructor
    public SignatureCreator(SignatureHashAlgorithm hashAlgorithm, c_W5 certificate)
        : this(hashAlgorithm, certificate.c_XJA)
    {
        // save the certificate
        this.certificate = certificate;
    }

    // the constructor
    public SignatureCreator(SignatureHashAlgorithm hashAlgorithm, KeyAlgorithm keyAlgorithm, Int32 keySize)
        : this(hashAlgorithm, keyAlgorithm)
    {
        // make the key
        key = new c_KDA();

        // initialize the key
        switch (keyAlgorithm)
        {
            case KeyAlgorithm.RSA:
                {
                    // The generated key is stored in key, and certificate stays null, so Sign uses
                    // this key.
                    key.c_FZA(c_YWA.c_OXA, keySize);
                    break;
                }

            case KeyAlgorithm.DSA:
                {
                    key.c_FZA(c_YWA.c_NXA, keySize);
                    break;
                }

            // Only RSA and DSA keys can be generated. Any other value throws before a key is
            // created.
            default:
                {
                    // error
                    throw new ArgumentOutOfRangeException("keyAlgorithm", (Object)keyAlgorithm, "Unsupported key algorithm.");
                }
        }
    }

    // gets a matching key algorithm for the key
    private static KeyAlgorithm GetKeyAlgorithm(c_KDA key)
    {
        // if the specified key is null
        if (key == null)
        {
            // error
            throw new ArgumentNullException("key");
        }

        // get the key algorithm from the key
        switch (key.c_MZA)
        {
            // Only RSA and DSA keys are accepted, matching the values the generating constructor
            // supports.
            case c_YWA.c_OXA:
                {
                    return KeyAlgorithm.RSA;
                }

            case c_YWA.c_NXA:
                {
                    return KeyAlgorithm.DSA;
                }

            default:
                {
                    // error
                    throw new ArgumentOutOfRangeException("keyAlgorithm", (Object)key.c_MZA, "Unsupported key algorithm.");
                }
        }
    }

    // creates a signature
    public Byte[] Sign(Byte[] data)
    {
        // get the hashed value
        Byte[] hash = c_HMB.c_TMB(this.algorithm.c_AQB(), data);

        // get the signature hash algorithm
        SignatureHashAlgorithm hashAlgorithm = algorithm.c_PVA();

        // if we have the certificate
        if (certificate != null)
        {
            // When a certificate was given, it is used, and key stays null.
            return certificate.c_BOA(hash, hashAlgorithm, true);
        }
        else
        {
            // The data was hashed above, so c_BOA receives the hash, not the raw data.
            return key.c_BOA(hash, hashAlgorithm);
        }
    }

    //
    public c_QDA GetKeyData()
    {
        // This needs a key-based signer; the certificate constructor leaves key null.
        return key.c_CFA();
    }

    //
    public c_VXA GetKeyAlgorithmData()
    {
        return key.c_ZEA();
    }

    //
    public AlgorithmIdentifier Algorithm
    {
        get { return algorithm; }
    }
}
