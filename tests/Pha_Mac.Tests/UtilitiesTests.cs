/*
 * Two Utilities helpers are checked. OSXMajorMinorVersion is read from the MACOS_VERSION_STRING
 * environment variable, and GetConfigErrorType classifies a gateway by its LastStatus.
 */
using System;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Utility.PrxCom;
using Xunit;

namespace Pha_Mac.Tests
{
    public class UtilitiesTests
    {
        [Theory]
        [InlineData("Version 10.15.7 (Build 19H2)", 1015)]
        [InlineData("Version 14.5 (Build 23F79)", 1405)]
        [InlineData("Version 11 (Build 20A2411)", Utilities.OSXSnowLeopard)]
        [InlineData("Version 10.x (Build 1)", Utilities.OSXSnowLeopard)]
        [InlineData("Version 99999999999.1", Utilities.OSXSnowLeopard)]
        public void OSXMajorMinorVersionParsesTheSystemVersion(string version, int expected)
        {
            Environment.SetEnvironmentVariable("MACOS_VERSION_STRING", version);
            try
            {
                Assert.Equal(expected, Utilities.OSXMajorMinorVersion);
            }
            finally
            {
                // Cleared in finally so a failing case does not leave the variable set for other
                // tests.
                Environment.SetEnvironmentVariable("MACOS_VERSION_STRING", null);
            }
        }

        [Theory]
        [InlineData(0, ConfigErrorType.NoError)]
        [InlineData(HRESULT.WSAECONNREFUSED, ConfigErrorType.RegularError)]
        public void AGatewayIsARegularErrorByItsLastStatus(int status, ConfigErrorType expected)
        {
            Assert.Equal(expected, Utilities.GetConfigErrorType(new GatewayConfig { LastStatus = status }));
        }
    }
}
