using System;
using Proxy.Debug;
using Proxy.Mono.Host.PhSettings;

namespace Pha_Mac
{
    public class Utilities
    {
        /// <summary>
        /// Versions are encoded as major*100+minor, e.g. 10.6 is 1006.
        /// </summary>
        public const int OSXSnowLeopard = 1006;
        public const int OSXLion = 1007;
        public const int OSXMountainLion = 1008;
        public const int OSXMavericks = 1009;
        public const int OSXYosemite = 1010;
		
        public static ConfigErrorType GetConfigErrorType( GatewayConfig config )
        {
            // A null config counts as no error.
            if( config == null ) {
                return ConfigErrorType.NoError;
            }
            
            if( config.CertError != null && config.CertError.Error != 0 ) {
                // We have a cert error, so return the error here so that we can display the correct icon.
                return ConfigErrorType.CertError;
            }

            // A config whose last status is neither succeeded nor pending is a regular error.
            if( config.LastStatus != Pha.Service.PHA_SERVER_CONNECT_RESULT.ModelsSucceeded
                && config.LastStatus != Pha.Service.PHA_SERVER_CONNECT_RESULT.ModelsPending ) {
                return ConfigErrorType.RegularError;
            }

            return ConfigErrorType.NoError;
        }

 		/// <summary>
        /// Determines the MajorMinor OSX Version and Returns it as single int
        /// e.g. for 10.13.23 it returns 1013
        /// e.g. for 10.1.0 it returns 1001
        /// </summary>
        /// <value>Int encoding the Major and Minor OSX Version if can be parsed, otherwise OSXSnowLeopard.</value>
        public static int OSXMajorMinorVersion
        {
			get {
	            string osxversion = Foundation.NSProcessInfo.ProcessInfo.OperatingSystemVersionString;

	            // Strips the leading "Version" prefix and anything from "(" on, leaving e.g.
	            // "10.15.7".
	            if ( osxversion.StartsWith("Version")) {
	                osxversion = osxversion.Substring("Version".Length);
	            }

	            int strend = osxversion.IndexOf('(');

	            if ( strend != -1 ) {
	                osxversion = osxversion.Substring( 0, strend );
	            }

	            string[] MajorMinor = osxversion.Trim().Split('.');

	            // Fewer than two parts, e.g. "11", cannot give major and minor, so the oldest
	            // listed version is returned.
	            if ( MajorMinor.Length < 2 ) {
	            	Log.WriteError((uint)PrxLog.Msk.INITIALIZATION, "Utilities::OSXMajorMinorVersion {0}: Bad Format", Foundation.NSProcessInfo.ProcessInfo.OperatingSystemVersionString );
	            	return OSXSnowLeopard;
	            }

	            try {
	            	// Only the first two parts are used, e.g. "10.15.7" gives 1015; an 11.x system
	            	// gives 1100 and up.
	            	return (int.Parse(MajorMinor[0].Trim()) * 100 + int.Parse(MajorMinor[1].Trim()));
				} catch (FormatException) {
	            	Log.WriteError((uint)PrxLog.Msk.INITIALIZATION, "Utilities::OSXMajorMinorVersion {0}: Bad Format", Foundation.NSProcessInfo.ProcessInfo.OperatingSystemVersionString );
					return OSXSnowLeopard;
				} catch (OverflowException) {
	            	Log.WriteError((uint)PrxLog.Msk.INITIALIZATION, "Utilities::OSXMajorMinorVersion {0}: Overflow", Foundation.NSProcessInfo.ProcessInfo.OperatingSystemVersionString );
					return OSXSnowLeopard;
				} 
        	}
        }

        /// <summary>
        /// Creates the directory when it is missing, then tries to write a file in it.
        /// </summary>
        /// <value>True if a file could be written there; never throws.</value>
        public static bool IsDirectoryWritableNoThrow( string path )
        {
            try {
                System.IO.Directory.CreateDirectory( path );
                string probe = System.IO.Path.Combine( path, System.IO.Path.GetRandomFileName() );
                using( System.IO.File.Create( probe, 1, System.IO.FileOptions.DeleteOnClose ) ) {
                }
                return true;
            } catch( Exception ) {
                return false;
            }
        }
     }
}
