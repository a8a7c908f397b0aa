using System;

internal class CrlCollection : c_PQA, c_WGA
{
    /// <summary>
    /// The constructor.
    /// </summary>
    internal CrlCollection()
        : base(c_XGA.c_QQA)
    {
    }

    /// <summary>
    /// Makes a copy of the collection.
    /// </summary>
    /// <returns>The new copy.</returns>
    internal CrlCollection Copy()
    {
        // make a copy of the collection
        CrlCollection copy = new CrlCollection();

        // for every element in the original collection
        for (int index = 0; index < Count; index++)
        {
            // get the element
            CertRevocationList crl = this[index];

            // add it to the new collection
            copy.c_WD(crl);
        }

        // return the new collection
        return copy;
    }

    //
    c_WGA c_WGA.c_ZGA(c_XGA c_YB, Boolean c_RNA, Int32 c_SNA)
    {
        // create a new element and add it to the collection
        c_WGA element = new CertRevocationList();
        // The element is added before its content is decoded into it, so the collection order
        // follows the encoding.
        c_WD(element);

        // return the element
        return element;
    }

    //
    void c_WGA.c_H0()
    {
        // Runs after the collection is decoded, so every element is complete before its
        // collections are initialized.
        for (Int32 index = 0; index < Count; index++)
        {
            CertRevocationList crl = this[index];

            crl.InitializeCollections();
        }
    }

    /// <summary>
    /// Gets a certiticate revocation list (CRL) from the collection at the specified index.
    /// </summary>
    /// <param name="index">The zero-based index into the collection.</param>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when the index is invalid.</exception>
    public CertRevocationList this[Int32 index]
    {
        get { return (CertRevocationList)base[index]; }
    }
}
