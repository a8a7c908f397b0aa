using System.Security.Cryptography;

namespace ComponentPro.Security.Cryptography.Pkcs
{
	/// <summary>
	/// AlgorithmIdentifier ::= SEQUENCE { algorithm OBJECT IDENTIFIER, parameters ANY OPTIONAL };
	/// the parameters are kept as they were read.
	/// </summary>
	internal class AlgorithmIdentifier : c_WGA
	{
		private c_UQA algorithm;
		private c_LDA parameters;

		public AlgorithmIdentifier()
		{
		}

		internal ObjectIdentifier c_RRA { get { return algorithm.c_RRA; } }

		/// <summary>
		/// The encoded parameters element, or null when there is none.
		/// </summary>
		internal byte[] Parameters { get { return parameters == null ? null : parameters.c_OMA; } }

		void c_WGA.c_YGA(c_XGA tag, bool constructed, int index)
		{
			c_MEA.c_ARA(c_XGA.c_ZQA, tag, constructed);
		}

		c_WGA c_WGA.c_ZGA(c_XGA tag, bool constructed, int index)
		{
			switch (index)
			{
				case 0:
					return algorithm = new c_UQA();
				case 1:
					return parameters = new c_LDA();
				default:
					return null;
			}
		}

		void c_WGA.c_H0()
		{
			if (algorithm == null)
				throw new CryptographicException("Algorithm not found in AlgorithmIdentifier.");
		}

		void c_WGA.c_AHA(byte[] buffer, int offset, int count)
		{
		}

		public void c_FHA(c_BHA writer)
		{
			writer.c_CRA(algorithm, parameters);
		}
	}
}
