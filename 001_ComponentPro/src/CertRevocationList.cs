using System;
using System.Collections;
using System.Security.Cryptography;
using ComponentPro.Security.Certificates;
using ComponentPro.Security.Cryptography;
using ComponentPro.Security.Cryptography.Pkcs;
using System.IO;

//
[Serializable]
internal class CertRevocationList : PkcsCore, c_WGA
{
    // the CRL number, not initialized until needed
    [NonSerialized]
    private Nullable<Int32> number = null;
    /// <summary>
    /// The CRL number is read lazily. Null is a valid result, so this flag separates "not read yet"
    /// from "no extension".
    /// </summary>
    [NonSerialized]
    private Boolean numberInitialized = false;

    // the ASN.1 encoding, only when loading
    [NonSerialized]
    private c_FFA signature;
    /// <summary>
    /// Every field is NonSerialized. SaveObject stores the full encoding under "data" and
    /// LoadObject decodes it again.
    /// </summary>
    [NonSerialized]
    private AlgorithmIdentifier signatureAlgorithm;
    /// <summary>
    /// These are the exact to-be-signed bytes. GetHash hashes these bytes rather than a fresh
    /// encoding.
    /// </summary>
    [NonSerialized]
    private c_LDA encodedToBeSigned;

    //
    [NonSerialized]
    private c_YWB toBeSigned;

    /// <summary>
    /// The constructor.
    /// </summary>
    internal CertRevocationList()
    {
    }

    /// <summary>
    /// The constructor that loads the CRL.
    /// </summary>
    public CertRevocationList(Byte[] data)
    {
        // decode the certificate revocation list
        c_MEA.c_LEA(this, data);
    }

    /// <summary>
    /// The constructor that creates the CRL.
    /// </summary>
    /// <param name="signer">The signature algorithm.</param>
    /// <param name="issuer">The issuer certificate.</param>
    /// <param name="thisUpdate">The CRL's creation time. The time must be in UTC.</param>
    /// <param name="nextUpdate">The CRL's expiration time. The time must be in UTC.</param>
    /// <param name="revokedCertificates">Collection of revoked certificates. The collection can contain only <see cref="c_W5"/> and <see cref="c_ZWB"/> objects.</param>
    internal CertRevocationList(SignatureCreator signer, c_W5 issuer, DateTime thisUpdate, DateTime nextUpdate, IEnumerable revokedCertificates)
    {
        // get the signature algorithm
        this.signatureAlgorithm = signer.Algorithm;

        // make the to-be-signed CRL
        this.toBeSigned = new c_YWB(issuer, this.signatureAlgorithm, thisUpdate, nextUpdate);

        // get the authority key ID
        Byte[] authorityKeyId = issuer.c_YLA();

        // if the authority key ID is present
        if (authorityKeyId != null && authorityKeyId.Length > 0)
        {
            // add the authority key identifier extension
            this.toBeSigned.c_NMA.c_WD(new c_HEA(new ObjectIdentifier("2.5.29.35"), false,
                c_BHA.c_WQA(new c_KEA(authorityKeyId))));
        }

        // trim seconds from the current time
        DateTime now = DateTime.UtcNow;
        // Certificates given directly get this UTC time cut to the minute as their revocation
        // date, e.g. 14:37:52 becomes 14:37:00. Entries passed as c_ZWB keep their own date.
        now = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc);

        // for each revoked certificate
        foreach (Object item in revokedCertificates)
        {
            // Ready-made CRL entries are added unchanged.
            c_ZWB entry;

            // if it is a CRL entry
            if ((entry = item as c_ZWB) != null)
            {
                // add it to the collection
                this.toBeSigned.c_EXB.c_WD(entry);
            }
            else
            {
                // Any item that is neither c_ZWB nor c_W5 throws, and no CRL is constructed.
                c_W5 certificate;

                // else, if it is not a certificate
                if ((certificate = item as c_W5) == null)
                {
                    // error
                    throw new CryptographicException("Invalid object in revoked certificates collection.");
                }

                // make the revocation entry
                entry = new c_ZWB(certificate.c_SLA(), now, CertificateRevocationReason.Unspecified);

                // add it to the collection
                this.toBeSigned.c_EXB.c_WD(entry);
            }
        }

        // initialize the collection
        this.toBeSigned.c_EXB.c_TEA();

        // get the signed portion
        Byte[] signedPortion;

        // The signed portion is encoded once. The same bytes are signed and stored as
        // encodedToBeSigned, so the stored part matches what was signed.
        using (MemoryStream stream = new MemoryStream())
        {
            using (c_BHA writer = new c_BHA(stream))
            {
                writer.c_BQB();
                writer.c_CHA(this.toBeSigned);
                writer.c_CQB();
                writer.c_WHB();

                signedPortion = stream.ToArray();
            }
        }

        // get the signature
        Byte[] signatureValue = signer.Sign(signedPortion);

        // encode it to ensure support by other software
        signatureValue = SecuritySettings.EncodeSignature(signatureValue, signer.Algorithm.c_WXA());

        // encode the signed portion and the signature
        this.encodedToBeSigned = new c_LDA(signedPortion);
        this.signature = new c_FFA(signatureValue, 0);
    }

    /// <summary>
    /// Loads the object.
    /// </summary>
    /// <param name="context">The serialization context.</param>
    internal override void LoadObject(c_T7 context)
    {
        //
        byte[] data = (byte[])context.c_U8("data", typeof(byte[]));
        // The bytes come from the "data" value that SaveObject wrote.
        c_MEA.c_LEA(this, data);
    }

    /// <summary>
    /// Gets a binary value that represents a hash of the to-be-signed portion of the CRL.
    /// </summary>
    /// <returns>A binary value that represents a hash of the to-be-signed portion of the CRL.</returns>
    public Byte[] GetHash()
    {
        // The hash algorithm comes from the signature algorithm. Null means unsupported, and the
        // method throws instead of falling back to another hash.
        c_HMB hashAlgorithm = signatureAlgorithm.c_QQB();

        // if the signature algorithm is unsupported
        if (hashAlgorithm == null)
        {
            // error
            throw new CryptographicException("Unsupported hash algorithm.");
        }

        // compute the signature hash
        return hashAlgorithm.c_TMB(this.encodedToBeSigned.c_OMA);
    }

    /// <summary>
    /// Gets the signature of the CRL.
    /// </summary>
    /// <returns>The signature of the CRL.</returns>
    public Byte[] GetSignature()
    {
        // A copy is returned, so callers cannot change the stored signature.
        return (Byte[])signature.c_OMA.Clone();
    }

    //
    void c_WGA.c_YGA(c_XGA c_YB, Boolean c_RNA, Int32 c_SNA)
    {
        // check the class and tag
        c_MEA.c_ARA(c_XGA.c_ZQA, c_YB, c_RNA);
    }

    //
    c_WGA c_WGA.c_ZGA(c_XGA c_YB, Boolean c_RNA, Int32 c_SNA)
    {
        // The elements arrive in order: 0 is the to-be-signed bytes, 1 the signature algorithm, 2
        // the signature. Each is stored in its field as it is created, so c_H0 can tell which ones
        // were present.
        switch (c_SNA)
        {
            case 0:
                {
                    return this.encodedToBeSigned = new c_LDA();
                }

            case 1:
                {
                    return this.signatureAlgorithm = new AlgorithmIdentifier();
                }

            case 2:
                {
                    return this.signature = new c_FFA();
                }
        }

        // Any further element returns null.
        return null;
    }

    /// <summary>
    /// This runs after decoding. All three parts must be present, and then the to-be-signed bytes
    /// are decoded.
    /// </summary>
    void c_WGA.c_H0()
    {
        // if the to-be-signed CRL is not present
        if (this.encodedToBeSigned == null)
        {
            throw new CryptographicException("TBSCertList not found in certificate.");
        }

        // if the signature algorithm is not present
        if (this.signatureAlgorithm == null)
        {
            throw new CryptographicException("Signature algorithm not found in certificate.");
        }

        // if the signature is not present
        if (this.signature == null)
        {
            throw new CryptographicException("Signature not found in certificate.");
        }

        // make the to-be-signed CRL
        toBeSigned = new c_YWB();
        // Properties such as Issuer and ThisUpdate read from toBeSigned, so they reflect the
        // signed portion.
        c_MEA.c_LEA(toBeSigned, encodedToBeSigned.c_OMA);

        // initialize the extension and revoked entry collections
        toBeSigned.c_NMA.c_TEA();
        toBeSigned.c_EXB.c_TEA();

        // get the signature algorithms
        Byte[] outerAlgorithm = c_BHA.c_WQA(this.signatureAlgorithm);
        // The outer and inner algorithms are compared as encodings, so the whole encoded
        // identifier must match, not just part of it.
        Byte[] innerAlgorithm = c_BHA.c_WQA(toBeSigned.c_HUB);

        // if the algorithms are not the same
        if (!c_AEA.c_EB(outerAlgorithm, innerAlgorithm))
        {
            // error
            throw new CryptographicException("Signature algorithms do not match.");
        }
    }

    //
    void c_WGA.c_AHA(Byte[] c_QG, Int32 c_OG, Int32 c_RD)
    {
    }

    //
    void c_WGA.c_FHA(c_BHA c_E1)
    {
        // write predecoded parts
        c_E1.c_CRA(encodedToBeSigned, signatureAlgorithm, signature);
    }

    /// <summary>
    /// Saves the object.
    /// </summary>
    /// <param name="context">The serialization context.</param>
    internal override void SaveObject(c_T7 context)
    {
        // encode the object
        Byte[] data = c_BHA.c_WQA(this);

        // save the data
        context.c_T8("data", data);
    }

    //
    internal void InitializeCollections()
    {
        // initialize the extension & revoked certificate collections
        toBeSigned.c_NMA.c_TEA();
        // c_H0 does the same for a single CRL. CrlCollection calls this for each element once the
        // collection is decoded.
        toBeSigned.c_EXB.c_TEA();
    }

    /// <summary>
    /// Encodes the object so that it can be stored to a file or DB BLOB.
    /// </summary>
    /// <returns>The ASN.1 encoding of the object.</returns>
    public Byte[] Encode()
    {
        // encode and return the object
        return c_BHA.c_WQA(this);
    }

    /// <summary>
    /// Gets the CRL number.
    /// </summary>
    /// <returns>The CRL number taken from the CRL number extension, or null if the extension is not present.</returns>
    public Nullable<Int32> Number
    {
        // The first read caches the result, including null. Later changes to Extensions do not
        // change Number.
        get
        {
            // if the number is not initialized
            if (!numberInitialized)
            {
                // get the extension
                c_HEA extension = this.toBeSigned.c_NMA["2.5.29.20"];

                // if the extension is not specified
                if (extension == null)
                {
                    number = null;
                }
                else
                {
                    // get the CRL number
                    number = new Nullable<Int32>(c_AEA.c_AFA(extension.c_OMA).c_E2A());
                }

                // indicate the number is initialized
                numberInitialized = true;
            }

            // return
            return number;
        }
    }

    /// <summary>
    /// Gets the CRL extension collection.
    /// </summary>
    /// <returns>The CRL extension collection.</returns>
    public c_MDA Extensions
    {
        get { return toBeSigned.c_NMA; }
    }

    /// <summary>
    /// Gets the distinguished name of the CRL issuer. The issuer can be a known Certificate Authority (CA) or a custom entity.
    /// </summary>
    /// <returns>The Distinguished name of the CRL issuer.</returns>
    public ComponentPro.Security.Certificates.DistinguishedName Issuer
    {
        get { return this.toBeSigned.c_MUB; }
    }

    /// <summary>
    /// Gets an identifier that identifies the key algorithm the CA uses to sign the CRL.
    /// </summary>
    /// <returns>Key algorithm the CA uses to sign the CRL.</returns>
    public KeyAlgorithm KeyAlgorithm
    {
        get { return this.signatureAlgorithm.c_WXA(); }
    }

    /// <summary>
    /// Gets the CRL issue date and time. The date and time is in UTC.
    /// </summary>
    /// <returns>The date and time in UTC which indicates when this CRL was issued.</returns>
    public DateTime ThisUpdate
    {
        get { return this.toBeSigned.c_XWB; }
    }

    /// <summary>
    /// Gets the revoked certificate collection. This collection contains all revoked certificates.
    /// </summary>
    /// <returns>The revoked certificate collection.</returns>
    public c_AXB RevokedCertificates
    {
        get { return this.toBeSigned.c_EXB; }
    }

    /// <summary>
    /// Gets the signature hash algorithm used by the CA to sign the CRL.
    /// </summary>
    /// <returns>The signature hash algorithm used by the CA to sign the CRL.</returns>
    public SignatureHashAlgorithm SignatureHashAlgorithm
    {
        get { return this.signatureAlgorithm.c_PVA(); }
    }

    /// <summary>
    /// Gets the date and time when CA will generate the next CRL. The date and time is in UTC.
    /// </summary>
    /// <returns>The date and time in UTC representing the date, when the CA will generate the next CRL.</returns>
    public DateTime NextUpdate
    {
        get { return this.toBeSigned.c_VWB; }
    }
}
