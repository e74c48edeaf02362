using System;
using System.Net.Sockets;

using AppKit;
using CoreFoundation;
using Foundation;
using ObjCRuntime;
using SystemConfiguration;

using Proxy.Mono.Host.PhSettings;
using Proxy.Debug;

namespace Pha_Mac
{
	/// <summary>
	/// Enum representing the possible types of configuration errors
	/// </summary>
	public enum ConfigErrorType
	{
		//Explicitly set NoError to zero to ensure that it's consistent across different architectures.
		NoError = 0,
		/// <summary>
		/// Non-zero values mark an error; CertError is chosen only when the gateway's certificate
		/// error code is non-zero.
		/// </summary>
		CertError = 1,
		RegularError = 2,
	}
}
