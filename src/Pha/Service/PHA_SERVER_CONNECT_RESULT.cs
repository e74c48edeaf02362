namespace Pha.Service
{
    /// <summary>Gateway connection results that are not errors (GatewayConfig.LastStatus); any other value is an HRESULT.</summary>
    public static class PHA_SERVER_CONNECT_RESULT
    {
        public const int ModelsSucceeded = 0;
        public const int ModelsPending = 1;
    }
}
