namespace Proxy.Mono.Utility.PrxCom
{
	/// <summary>
	/// What the host does with a gateway whose certificate has errors.
	/// </summary>
	public enum CertErrorAction
	{
		alwaysTrust,
		trustPinned,
		rejectErrors
	}

	/// <summary>
	/// The certificate a gateway presented; two certificates are the same when their
	/// thumbprints are.
	/// </summary>
	public class ProxyCertificate
	{
		public string Name { get; set; }
		public string Thumbprint { get; set; }

		public bool SameAs(ProxyCertificate other)
		{
			return other != null && !string.IsNullOrEmpty(Thumbprint)
				&& string.Equals(Thumbprint, other.Thumbprint, System.StringComparison.OrdinalIgnoreCase);
		}
	}

	/// <summary>
	/// The certificate errors of a gateway connection and the action the user chose for them.
	/// Error 0 means the certificate had no errors.
	/// </summary>
	public class ProxyCertError
	{
		public CertErrorAction Action { get; set; } = CertErrorAction.rejectErrors;
		public ProxyCertificate Cert { get; set; }
		public int Error { get; set; }
	}
}
