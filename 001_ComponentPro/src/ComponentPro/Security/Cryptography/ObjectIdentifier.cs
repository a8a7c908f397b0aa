namespace ComponentPro.Security.Cryptography
{
	/// <summary>
	/// An ASN.1 object identifier in dotted form, e.g. 1.2.840.113549.1.1.1 for rsaEncryption.
	/// </summary>
	internal class ObjectIdentifier
	{
		private readonly string _value;

		public ObjectIdentifier(string value)
		{
			_value = value;
		}

		public string Value { get { return _value; } }
	}
}
