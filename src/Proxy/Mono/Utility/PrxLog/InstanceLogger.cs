/*
 * Wraps a shared PrxLogger with a tag fixed at construction. Each method passes its level, its
 * mask (or null when it takes none), the tag and the format arguments straight to PrxLogger.Write.
 */
using System;

namespace Proxy.Mono.Utility.PrxLog
{
    /// <summary>
    /// A logger for one owner: its lines are tagged with the owner's type name (or nothing for a null owner).
    /// </summary>
    public class InstanceLogger
    {
        readonly PrxLogger logger;
        readonly string tag;

        public InstanceLogger(PrxLogger logger, object owner)
        {
            this.logger = logger;
            // Only the runtime type's short name is used, without its namespace, and it is read
            // once, so the tag never changes.
            tag = owner == null ? "" : owner.GetType().Name;
        }

        public void WriteInfo(string fmt, params object[] args)
        {
            logger.Write(LogLevel.Info, null, tag, fmt, args);
        }

        public void WriteInfo(ulong mask, string fmt, params object[] args)
        {
            logger.Write(LogLevel.Info, mask, tag, fmt, args);
        }

        public void WriteError(string fmt, params object[] args)
        {
            logger.Write(LogLevel.Error, null, tag, fmt, args);
        }

        public void WriteError(ulong mask, string fmt, params object[] args)
        {
            logger.Write(LogLevel.Error, mask, tag, fmt, args);
        }

        public void WriteDebug(string fmt, params object[] args)
        {
            logger.Write(LogLevel.Debug, null, tag, fmt, args);
        }

        public void WriteDebug(ulong mask, string fmt, params object[] args)
        {
            logger.Write(LogLevel.Debug, mask, tag, fmt, args);
        }

        public void WriteException(Exception ex)
        {
            // The exception is the single argument of a fixed format, never the format text
            // itself, and it is always written at Error level.
            logger.Write(LogLevel.Error, null, tag, "{0}", new object[] { ex });
        }

        public void WriteException(ulong mask, Exception ex)
        {
            logger.Write(LogLevel.Error, mask, tag, "{0}", new object[] { ex });
        }
    }
}
