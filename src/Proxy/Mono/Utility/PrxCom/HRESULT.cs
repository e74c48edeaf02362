/*
 * COM-style result codes held as signed ints, with a message table. FAILED tests the sign, and
 * GetProxyErrorString turns a code into text.
 */
using System.Collections.Generic;

namespace Proxy.Mono.Utility.PrxCom
{
    public static class HRESULT
    {
        public const int S_OK = 0;
        /// <summary>
        /// The hex literal is above int.MaxValue, so unchecked reinterprets its bits, and
        /// 0x80004005 becomes -2147467259.
        /// </summary>
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int E_INVALIDARG = unchecked((int)0x80070057);
        // The gateway link's codes (socket errors are HRESULT_FROM_WIN32 of the WSA code).
        public const int E_ABORT = unchecked((int)0x80004004);
        public const int ERROR_INVALID_DATA = unchecked((int)0x8007000D);
        public const int ERROR_TIMEOUT = unchecked((int)0x800705B4);
        /// <summary>
        /// For example, WSA code 10054 is 0x2746, and combining 0x80070000 with it gives
        /// 0x80072746.
        /// </summary>
        public const int WSAECONNRESET = unchecked((int)0x80072746);
        public const int WSAENETUNREACH = unchecked((int)0x80072743);
        public const int WSAETIMEDOUT = unchecked((int)0x8007274C);
        public const int WSAECONNREFUSED = unchecked((int)0x8007274D);
        public const int WSAEHOSTUNREACH = unchecked((int)0x80072751);
        public const int WSAHOST_NOT_FOUND = unchecked((int)0x80072AF9);
        public const int CERT_E_UNTRUSTEDROOT = unchecked((int)0x800B0109);
        public const int CERT_E_CN_NO_MATCH = unchecked((int)0x800B010F);

        /// <summary>Messages by code; codes not listed read as their hex value.</summary>
        static readonly Dictionary<int, string> messages = new Dictionary<int, string>
        {
            { S_OK, "The operation completed successfully." },
            { E_FAIL, "Unspecified error." },
            { E_INVALIDARG, "One or more arguments are not valid." },
            { E_ABORT, "Operation aborted." },
            { ERROR_INVALID_DATA, "The data is invalid." },
            { ERROR_TIMEOUT, "This operation returned because the timeout period expired." },
            { WSAECONNRESET, "An existing connection was forcibly closed by the remote host." },
            { WSAENETUNREACH, "A socket operation was attempted to an unreachable network." },
            { WSAETIMEDOUT, "A connection attempt failed because the connected party did not properly respond after a period of time." },
            { WSAECONNREFUSED, "No connection could be made because the target machine actively refused it." },
            { WSAEHOSTUNREACH, "A socket operation was attempted to an unreachable host." },
            { WSAHOST_NOT_FOUND, "No such host is known." },
            { CERT_E_UNTRUSTEDROOT, "A certificate chain processed, but terminated in a root certificate which is not trusted by the trust provider." },
            { CERT_E_CN_NO_MATCH, "The certificate's CN name does not match the passed value." },
        };

        public static bool FAILED(int hr)
        {
            // A set top bit makes the value negative, so every code starting 0x8 fails, while S_OK
            // and any other non-negative code succeeds.
            return hr < 0;
        }

        public static string GetProxyErrorString(int hr)
        {
            // An unlisted code prints as eight upper-case hex digits, with negatives in two's
            // complement, so -2147024891 gives "Error 0x80070005.".
            return messages.TryGetValue(hr, out string msg) ? msg : string.Format("Error 0x{0:X8}.", hr);
        }
    }
}
