using System;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using ComponentPro.Security.Cryptography;

/// <summary>
/// An ASN.1 element that the decoder (c_MEA) fills and the DER writer (c_BHA) writes. The decoder
/// calls c_YGA with the element's own tag, c_ZGA for each nested element (an untagged child gets
/// its position 0, 1, 2..., a context-specific child [n] gets 0x10000 + n; null skips it), c_AHA
/// with the content of a primitive element, and c_H0 when the element ends.
/// </summary>
interface c_WGA
{
	void c_YGA(c_XGA tag, bool constructed, int index);

	c_WGA c_ZGA(c_XGA tag, bool constructed, int index);

	void c_H0();

	void c_AHA(byte[] buffer, int offset, int count);

	void c_FHA(c_BHA writer);
}

/// <summary>
/// An ASN.1 tag: its class (0 universal, 1 application, 2 context-specific, 3 private) and number.
/// </summary>
struct c_XGA
{
	internal static readonly c_XGA c_Integer = new c_XGA(0, 2);
	internal static readonly c_XGA c_OctetString = new c_XGA(0, 4);
	internal static readonly c_XGA c_ObjectIdentifier = new c_XGA(0, 6);
	/// <summary>SEQUENCE.</summary>
	internal static readonly c_XGA c_ZQA = new c_XGA(0, 16);

	internal readonly int c_Class;
	internal readonly int c_Number;

	internal c_XGA(int tagClass, int number)
	{
		c_Class = tagClass;
		c_Number = number;
	}

	public static bool operator ==(c_XGA a, c_XGA b)
	{
		return a.c_Class == b.c_Class && a.c_Number == b.c_Number;
	}

	public static bool operator !=(c_XGA a, c_XGA b)
	{
		return !(a == b);
	}

	public override bool Equals(object obj)
	{
		return obj is c_XGA && (c_XGA)obj == this;
	}

	public override int GetHashCode()
	{
		return c_Class << 24 | c_Number;
	}
}

/// <summary>
/// BER decoder for elements of definite length: walks the bytes and feeds a c_WGA tree.
/// </summary>
class c_MEA
{
	/// <summary>
	/// Checks that an element is a constructed one with the expected tag.
	/// </summary>
	internal static void c_ARA(c_XGA expected, c_XGA tag, bool constructed)
	{
		if (tag != expected || !constructed)
			throw new CryptographicException("Unexpected ASN.1 element.");
	}

	/// <summary>
	/// Checks that an element is a primitive one with the expected tag.
	/// </summary>
	internal static void c_CheckPrimitive(c_XGA expected, c_XGA tag, bool constructed)
	{
		if (tag != expected || constructed)
			throw new CryptographicException("Unexpected ASN.1 element.");
	}

	/// <summary>
	/// Decodes one whole element into target; any byte after it is an error.
	/// </summary>
	internal static void c_LEA(c_WGA target, byte[] data)
	{
		if (c_Decode(target, data, 0, data.Length, 0) != data.Length)
			throw new CryptographicException("Unexpected data after the ASN.1 element.");
	}

	private static c_XGA c_Tag(byte first, out bool constructed)
	{
		if ((first & 0x1F) == 0x1F)
			throw new CryptographicException("Unsupported ASN.1 tag.");
		constructed = (first & 0x20) != 0;
		return new c_XGA(first >> 6, first & 0x1F);
	}

	/// <summary>
	/// Decodes the element at offset and returns the offset after it. A c_LDA receives the raw
	/// bytes of the element, tag and length included.
	/// </summary>
	private static int c_Decode(c_WGA element, byte[] data, int offset, int end, int index)
	{
		int start = offset;
		if (end - offset < 2)
			throw new CryptographicException("Truncated ASN.1 data.");
		bool constructed;
		c_XGA tag = c_Tag(data[offset++], out constructed);
		int length = data[offset++];
		if (length > 0x7F)
		{
			int count = length & 0x7F;
			if (count == 0 || count > 3 || end - offset < count)
				throw new CryptographicException("Unsupported ASN.1 length.");
			for (length = 0; count > 0; count--)
				length = length << 8 | data[offset++];
		}
		if (length > end - offset)
			throw new CryptographicException("Truncated ASN.1 data.");
		int contentEnd = offset + length;
		element.c_YGA(tag, constructed, index);
		c_LDA raw = element as c_LDA;
		if (raw != null)
		{
			raw.c_OMA = new byte[contentEnd - start];
			Buffer.BlockCopy(data, start, raw.c_OMA, 0, raw.c_OMA.Length);
		}
		else if (constructed)
		{
			for (int position = 0; offset < contentEnd; position++)
			{
				bool childConstructed;
				c_XGA childTag = c_Tag(data[offset], out childConstructed);
				int childIndex = childTag.c_Class == 2 ? 0x10000 + childTag.c_Number : position;
				offset = c_Decode(element.c_ZGA(childTag, childConstructed, childIndex) ?? new c_LDA(), data, offset, contentEnd, childIndex);
			}
		}
		else
			element.c_AHA(data, offset, length);
		element.c_H0();
		return contentEnd;
	}
}

/// <summary>
/// DER writer: each element writes itself through c_CRA (a SEQUENCE of elements) or c_Write.
/// </summary>
class c_BHA
{
	private readonly MemoryStream output = new MemoryStream();

	/// <summary>
	/// Writes a SEQUENCE of the items; null items (absent optional elements) are left out.
	/// </summary>
	internal void c_CRA(params c_WGA[] items)
	{
		c_BHA content = new c_BHA();
		foreach (c_WGA item in items)
			if (item != null)
				item.c_FHA(content);
		c_Write(c_XGA.c_ZQA, true, content.output.ToArray());
	}

	internal void c_Write(c_XGA tag, bool constructed, byte[] content)
	{
		output.WriteByte((byte)(tag.c_Class << 6 | (constructed ? 0x20 : 0) | tag.c_Number));
		if (content.Length < 0x80)
			output.WriteByte((byte)content.Length);
		else
		{
			int count = content.Length > 0xFFFF ? 3 : content.Length > 0xFF ? 2 : 1;
			output.WriteByte((byte)(0x80 | count));
			for (int i = count - 1; i >= 0; i--)
				output.WriteByte((byte)(content.Length >> (8 * i)));
		}
		c_WriteRaw(content);
	}

	internal void c_WriteRaw(byte[] encoded)
	{
		output.Write(encoded, 0, encoded.Length);
	}
}

/// <summary>
/// A primitive element of one tag; c_OMA holds its content octets.
/// </summary>
class c_Primitive : c_WGA
{
	private readonly c_XGA tag;
	internal byte[] c_OMA = new byte[0];

	internal c_Primitive(c_XGA tag)
	{
		this.tag = tag;
	}

	void c_WGA.c_YGA(c_XGA tag, bool constructed, int index)
	{
		c_MEA.c_CheckPrimitive(this.tag, tag, constructed);
	}

	c_WGA c_WGA.c_ZGA(c_XGA tag, bool constructed, int index)
	{
		return null;
	}

	void c_WGA.c_H0()
	{
	}

	void c_WGA.c_AHA(byte[] buffer, int offset, int count)
	{
		c_OMA = new byte[count];
		Buffer.BlockCopy(buffer, offset, c_OMA, 0, count);
	}

	public void c_FHA(c_BHA writer)
	{
		writer.c_Write(tag, false, c_OMA);
	}
}

/// <summary>
/// ASN.1 INTEGER; c_OMA holds the value in two's complement, most significant byte first.
/// </summary>
class c_AEA : c_Primitive
{
	public c_AEA()
		: base(c_XGA.c_Integer)
	{
	}

	public c_AEA(int value)
		: this()
	{
		c_OMA = ((c_XEA)value).c_YEA(true);
	}

	/// <summary>
	/// Takes a big-endian value: two's complement when signed, else an unsigned magnitude.
	/// </summary>
	public c_AEA(byte[] value, bool signed)
		: this()
	{
		c_OMA = new c_XEA(value, signed).c_YEA(true);
	}

	internal int c_E2A()
	{
		int value = c_OMA.Length > 0 && c_OMA[0] >= 0x80 ? -1 : 0;
		foreach (byte b in c_OMA)
			value = value << 8 | b;
		return value;
	}

	/// <summary>
	/// The unsigned magnitude of a two's complement value: leading zero bytes dropped.
	/// </summary>
	internal static byte[] c_BFA(byte[] value)
	{
		int skip = 0;
		while (skip < value.Length - 1 && value[skip] == 0)
			skip++;
		byte[] result = new byte[value.Length - skip];
		Buffer.BlockCopy(value, skip, result, 0, result.Length);
		return result;
	}

	/// <summary>
	/// The unsigned magnitude left-padded with zeros to size bytes; value may be at most maxSize
	/// bytes long (a sign byte included).
	/// </summary>
	internal static byte[] c_BFA(byte[] value, int size, int maxSize)
	{
		byte[] magnitude = c_BFA(value);
		if (value.Length > maxSize || magnitude.Length > size)
			throw new CryptographicException("Integer value too large.");
		byte[] result = new byte[size];
		Buffer.BlockCopy(magnitude, 0, result, size - magnitude.Length, magnitude.Length);
		return result;
	}
}

/// <summary>
/// ASN.1 OBJECT IDENTIFIER.
/// </summary>
class c_UQA : c_Primitive
{
	public c_UQA()
		: base(c_XGA.c_ObjectIdentifier)
	{
	}

	/// <summary>
	/// The identifier in dotted form; the first byte group holds the first two arcs as 40 * x + y.
	/// </summary>
	internal ObjectIdentifier c_RRA
	{
		get
		{
			System.Text.StringBuilder text = new System.Text.StringBuilder();
			long arc = 0;
			foreach (byte b in c_OMA)
			{
				arc = arc << 7 | (long)(b & 0x7F);
				if ((b & 0x80) != 0)
					continue;
				if (text.Length == 0)
					text.Append(arc < 80 ? arc / 40 : 2).Append('.').Append(arc < 80 ? arc % 40 : arc - 80);
				else
					text.Append('.').Append(arc);
				arc = 0;
			}
			return new ObjectIdentifier(text.ToString());
		}
	}
}

/// <summary>
/// Any ASN.1 element kept as it was read, tag and length included, and written back unchanged.
/// </summary>
class c_LDA : c_WGA
{
	internal byte[] c_OMA;

	void c_WGA.c_YGA(c_XGA tag, bool constructed, int index)
	{
	}

	c_WGA c_WGA.c_ZGA(c_XGA tag, bool constructed, int index)
	{
		return null;
	}

	void c_WGA.c_H0()
	{
	}

	void c_WGA.c_AHA(byte[] buffer, int offset, int count)
	{
	}

	public void c_FHA(c_BHA writer)
	{
		writer.c_WriteRaw(c_OMA);
	}
}

/// <summary>
/// Integer of any size over System.Numerics.BigInteger. Byte forms are big-endian: two's
/// complement when signed, else an unsigned magnitude.
/// </summary>
class c_XEA
{
	private readonly BigInteger value;

	private c_XEA(BigInteger value)
	{
		this.value = value;
	}

	public c_XEA(byte[] data, bool signed)
	{
		byte[] little = new byte[data.Length + (signed ? 0 : 1)];
		for (int i = 0; i < data.Length; i++)
			little[i] = data[data.Length - 1 - i];
		value = new BigInteger(little);
	}

	public static explicit operator c_XEA(int value)
	{
		return new c_XEA(value);
	}

	public static c_XEA operator -(c_XEA a, c_XEA b)
	{
		return new c_XEA(a.value - b.value);
	}

	public static c_XEA operator %(c_XEA a, c_XEA b)
	{
		return new c_XEA(a.value % b.value);
	}

	public byte[] c_YEA(bool signed)
	{
		byte[] data = value.ToByteArray();
		Array.Reverse(data);
		return signed ? data : c_AEA.c_BFA(data);
	}
}
