/*
 * Holds a name element and two optional further elements, built either from a text value or by
 * calls to c_ZGA that create each child from tags 65536 to 65538. c_FHA writes the children back
 * in that same index order.
 */
using System;

class c_FUA : c_WGA
{
    internal c_FUA()
        : base()
    {
    }

    public c_FUA(String text)
    {
        nameElement = new c_GUA();

        nameElement.c_KUA = text;
    }

    private c_LDA thirdElement = null;
    private c_GUA nameElement = null;
    private c_LDA secondElement = null;

    public String c_KUA
    {
        get
        {
            // The internal constructor leaves the name element unset until tag 65536 arrives, so
            // this returns null in that case.
            if (nameElement == null)
            {
                return null;
            }

            return nameElement.c_KUA;
        }
    }

    void c_WGA.c_YGA(c_XGA context, bool flag, int tag)
    {
        c_MINEVIA.c_ARA(c_XGA.c_ZQA, context, flag);
    }

    c_WGA c_WGA.c_ZGA(c_XGA context, bool flag, int tag)
    {
        switch (tag)
        {
            // Each tag creates a new child, replacing any earlier one, and pairs it with its
            // index; other tags yield null.
            case 65536:
                {
                    nameElement = new c_GUA();

                    return new c_HUA(nameElement, 0);
                }
            case 65537:
                {
                    secondElement = new c_LDA();

                    return new c_HUA(secondElement, 1);
                }
            case 65538:
                {
                    thirdElement = new c_LDA();

                    return new c_HUA(thirdElement, 2);
                }
        }

        return null;
    }

    void c_WGA.c_H0()
    {
    }

    void c_WGA.c_AHA(byte[] buffer, int offset, int count)
    {
    }

    void c_WGA.c_FHA(c_BHA writer)
    {
        // The name record is written as child index 0, and the second and third records, when
        // present, as indexes 1 and 2.
        writer.c_CRA(new c_WGA[] { new c_HUA(nameElement, 0), secondElement == null ? null : new c_HUA(secondElement, 1), thirdElement == null ? null : new c_HUA(thirdElement, 2) });
    }
}
