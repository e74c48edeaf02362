/*
 * A static front for one shared InstanceLogger over Logger, and every method forwards its
 * arguments unchanged.
 */
using System;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Debug
{
    /// <summary>
    /// The program-wide logger: writes through LogManager.PrxLog with no owner tag.
    /// </summary>
    public static class Log
    {
        public static PrxLogger Logger { get; } = new PrxLogger();

        /// <summary>
        /// Static initializers run in textual order, so Logger already exists here, and the null
        /// owner gives an empty tag.
        /// </summary>
        static readonly InstanceLogger log = new InstanceLogger(Logger, (string)null);

        public static void WriteInfo(string fmt, params object[] args)
        {
            log.WriteInfo(fmt, args);
        }

        public static void WriteError(string fmt, params object[] args)
        {
            log.WriteError(fmt, args);
        }

        public static void WriteError(ulong mask, string fmt, params object[] args)
        {
            log.WriteError(mask, fmt, args);
        }

        public static void WriteException(Exception ex)
        {
            log.WriteException(ex);
        }
    }
}
