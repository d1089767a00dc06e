namespace LORVIDEX.Core.Hosting
{
	/// <summary>
	/// Whether a script's detached signature shows the site signed it.
	/// </summary>
	public sealed class ScriptSignatureCheck
	{
		ScriptSignatureCheck ()
		{
		}

		/// <summary>
		/// true for a signed script; false when it was refused.
		/// </summary>
		public bool Ok { get; private set; }

		/// <summary>true only when a signature was present and its signer is this site's.</summary>
		public bool IsSigned { get; private set; }

		/// <summary>
		/// <c>signed</c> or <c>refused</c>.
		/// </summary>
		public string Status { get; private set; }

		/// <summary>short why.</summary>
		public string Reason { get; private set; }

		/// <summary>the signing certificate's thumbprint, or null.</summary>
		public string SignerThumbprint { get; private set; }

		internal static ScriptSignatureCheck Signed (string thumbprint)
		{
			return new ScriptSignatureCheck {
				Ok = true, IsSigned = true, Status = "signed",
				Reason = string.Empty, SignerThumbprint = thumbprint
			};
		}

		internal static ScriptSignatureCheck Refused (string reason)
		{
			return new ScriptSignatureCheck {
				Ok = false, IsSigned = false, Status = "refused", Reason = reason
			};
		}
	}
}
