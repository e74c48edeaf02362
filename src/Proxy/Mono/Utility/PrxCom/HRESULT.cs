using System.Collections.Generic;

namespace Proxy.Mono.Utility.PrxCom
{
    public static class HRESULT
    {
        public const int S_OK = 0;
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int E_INVALIDARG = unchecked((int)0x80070057);
        public const int E_FILE_NOT_FOUND = unchecked((int)0x80070002);
        public const int E_OUTOFMEMORY = unchecked((int)0x8007000E);

        /// <summary>Messages by code; codes not listed read as their hex value.</summary>
        static readonly Dictionary<int, string> messages = new Dictionary<int, string>
        {
            { S_OK, "The operation completed successfully." },
            { E_FAIL, "Unspecified error." },
            { E_INVALIDARG, "One or more arguments are not valid." },
            { E_FILE_NOT_FOUND, "The system cannot find the file specified." },
            { E_OUTOFMEMORY, "Not enough memory resources are available to complete this operation." },
        };

        public static bool FAILED(int hr)
        {
            return hr < 0;
        }

        public static string GetProxyErrorString(int hr)
        {
            return messages.TryGetValue(hr, out string msg) ? msg : string.Format("Error 0x{0:X8}.", hr);
        }
    }
}
