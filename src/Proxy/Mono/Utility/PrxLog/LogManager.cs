using System;

namespace Proxy.Mono.Utility.PrxLog
{
    /// <summary>
    /// Levels from the least to the most verbose; a message passes when its level is at most LogManager.LogLevel.
    /// </summary>
    public enum LogLevel
    {
        Fatal,
        Error,
        Warning,
        Info,
        Debug
    }

    /// <summary>
    /// Debug-flag bits carried by masked messages.
    /// </summary>
    public enum Msk : uint
    {
        MODULE_STATE = 0x1,
        INITIALIZATION = 0x200000,
        CLIPBOARD = 0x400000
    }

    public interface IPrxLog
    {
        void Write(LogLevel level, string tag, string message);
    }

    public static class LogManager
    {
        public static LogLevel LogLevel { get; set; } = LogLevel.Fatal;

        public static ulong DebugFlags { get; set; }

        public static IPrxLog PrxLog { get; set; }
    }

    /// <summary>
    /// Applies LogManager's rules: the level must be within LogManager.LogLevel and a mask, where
    /// there is one, must meet LogManager.DebugFlags.
    /// </summary>
    public class PrxLogger
    {
        public bool Passes(LogLevel level, ulong? mask)
        {
            if (level > LogManager.LogLevel)
                return false;
            return mask == null || (mask.Value & LogManager.DebugFlags) != 0;
        }

        public void Write(LogLevel level, ulong? mask, string tag, string fmt, object[] args)
        {
            IPrxLog sink = LogManager.PrxLog;
            if (sink == null || !Passes(level, mask))
                return;
            string message;
            try
            {
                message = args == null || args.Length == 0 ? fmt : string.Format(fmt, args);
            }
            catch (FormatException)
            {
                // A line whose arguments don't fit its format is still logged, as written.
                message = fmt + " [" + string.Join(", ", args) + "]";
            }
            sink.Write(level, tag, message);
        }
    }
}
