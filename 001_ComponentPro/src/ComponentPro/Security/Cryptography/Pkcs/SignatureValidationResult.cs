using ComponentPro.Security.Certificates;

namespace ComponentPro.Security.Cryptography.Pkcs
{ 
	/// <summary>
	/// Specifies a result of validation of a document signature.
	/// </summary>
	public class SignatureValidationResult
	{
		CertificateVerificationStatus verificationStatus;
		SignatureCertificateVerificationStatus status;

		internal SignatureValidationResult()
		{
		}

		/// <summary>
		/// Flags accumulate with bitwise OR and are never cleared, so one failure keeps the result
		/// invalid.
		/// </summary>
		internal void c_SBC(SignatureCertificateVerificationStatus flag)
		{
			status |= flag;
		}

		/// <summary>
		/// Merges another result's flags into this one.
		/// </summary>
		internal void c_UBC(SignatureValidationResult result)
		{
			status |= result.status;
			verificationStatus |= result.verificationStatus;
		}

		/// <summary>
		/// A certificate validation failure also sets the CertificateNotValid flag on the signature
		/// status.
		/// </summary>
		internal void c_VBC(ValidationResult result)
		{
			verificationStatus |= result.Status;
			if (!result.Valid)
			{
				status |= SignatureCertificateVerificationStatus.CertificateNotValid;
			}
		}

		/// <summary>
		/// Gets verification status of a signature certificate and its chain.
		/// </summary>
		public CertificateVerificationStatus VerificationStatus
		{
			get
			{
				return verificationStatus;
			}
		}

		/// <summary>
		/// Gets validation status.
		/// </summary>
		public SignatureCertificateVerificationStatus Status
		{
			get
			{
				return status;
			}
		}

		/// <summary>
		/// Gets whether the signature is valid.
		/// </summary>
		public bool Valid
		{
			get
			{
				// Valid only when no failure flag has been set.
				return status == SignatureCertificateVerificationStatus.Ok;
			}
		}
	}
}
