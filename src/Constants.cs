/*
 * Enumerations for a gateway's last status, control mode and security model. Status and control
 * values carry explicit numbers, while the security models take 0 to 4 in the order declared, so
 * reordering them changes their values.
 */
namespace Pha_Mac
{
    /// <summary>Gateway values shown by ViewGatewayController (GatewayConfig.LastStatus, ControlMode, SecurityModel).</summary>
    public static class Constants
    {
        public enum PHG_STATUS
        {
            STATUS_OK = 0,
            STATUS_NONE = 1
        }

        public enum PHG_CONTROL
        {
            CONTROL_ALWAYS = 0,
            CONTROL_AUTO = 1,
            CONTROL_NEVER = 2
        }

        public enum PHG_SECURITY
        {
            PHG_SEC_MODEL_ORIGINAL,
            PHG_SEC_MODEL_SHARED,
            PHG_SEC_MODEL_WINDOWS,
            PHG_SEC_MODEL_NTLM,
            PHG_SEC_MODEL_TLS_CLIENT
        }
    }
}
