using System;
using System.Security.Cryptography;
using ComponentPro.Security.Certificates;
using ComponentPro.Security.Cryptography;
using ComponentPro.Security.Cryptography.Pkcs;
using ObjectIdentifier = ComponentPro.Security.Cryptography.ObjectIdentifier;

/// <summary>
/// Wraps a content type OID and its content. When decoding, element 0 is the content type and
/// element 0x10000 is the content.
/// </summary>
internal class ContentInfoCore : c_WGA
{
    // the content & whether the content was found
    private c_WGA content;
    private Boolean contentFound;

    // the encapsulated content type OID
    private readonly c_UQA contentType;

    // indicates whether the content is skipped when its type is not specified in advance
    private readonly Boolean skipContent;
    /// <summary>
    /// This is null for the decoding constructor. When set, the decoded type must equal it and
    /// CreateContent is not used.
    /// </summary>
    private readonly ObjectIdentifier expectedContentType;

    //
    internal ContentInfoCore(Boolean skipContent)
    {
        // With true, content whose type was not given in advance is skipped and not built.
        this.skipContent = skipContent;

        // initialize the content type
        contentType = new c_UQA();
    }

    //
    internal ContentInfoCore(c_WGA content, ObjectIdentifier contentType)
    {
        // create the content type
        this.contentType = new c_UQA(contentType);
        expectedContentType = contentType;

        // save the PKCS object
        this.content = content;
    }

    //
    protected virtual c_WGA CreateContent()
    {
        // The base creates no content; subclasses override this and choose the object by
        // ContentType.
        return null;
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
        // Elements other than 0 and 0x10000 return null.
        switch (c_SNA)
        {
            case 0:
                {
                    // return the content type
                    return contentType;
                }

            case 0x10000:
                {
                    // This is set before the skip check, so skipped content still counts as found
                    // and c_H0 does not throw.
                    contentFound = true;

                    // if the content type is not specified in advance
                    if (expectedContentType == null)
                    {
                        // if the content is to be skipped
                        if (this.skipContent)
                        {
                            // Returning null skips the content, and content stays unset.
                            return null;
                        }
                        else
                        {
                            // get the PKCS core for this content type
                            content = this.CreateContent();
                        }
                    }
                    else if (expectedContentType.Value != contentType.c_RRA.Value)
                    {
                        // check the content type
                        throw new CryptographicException("Unexpected content type.");
                    }

                    // create the content
                    return new c_HUA(content, 0);
                }
        }

        // we should not get here
        return null;
    }

    //
    void c_WGA.c_H0()
    {
        // if the content was not found
        if (!contentFound)
        {
            // error
            throw new CryptographicException("Content was not found.");
        }
    }

    //
    void c_WGA.c_AHA(Byte[] c_QG, Int32 c_OG, Int32 c_RD)
    {
        // should not get here
    }

    //
    void c_WGA.c_FHA(c_BHA c_E1)
    {
        // write the message
        c_E1.c_CRA(this.contentType, new c_HUA(content, 0));
    }

    //
    public ObjectIdentifier ContentType
    {
        get { return contentType.c_RRA; }
    }
}
