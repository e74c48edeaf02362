namespace Proxy.Mono.Common.Debug
{
    /// <summary>Mask groups for callers that name them through Proxy.Mono.Common.Debug.</summary>
    public static class Action
    {
        public const ulong All = ulong.MaxValue;
    }

    public static class Log
    {
        public static class Levels
        {
            public const ulong CLIPBOARD = (ulong)Proxy.Mono.Utility.PrxLog.Msk.CLIPBOARD;
        }
    }
}
