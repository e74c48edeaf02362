namespace Proxy.Mono.Host.Gateway
{
	/// <summary>
	/// GatewayConfig.LastStatus values other than an HRESULT error.
	/// </summary>
	public enum ConnectionStatus
	{
		ptStsOk = 0,
		ptStsPending = 1
	}

	/// <summary>
	/// GatewayConfig.ControlMode, the same values as Constants.PHG_CONTROL.
	/// </summary>
	public enum GatewayControlMode
	{
		ctrlFullControl = (int)Pha_Mac.Constants.PHG_CONTROL.CONTROL_ALWAYS,
		ctrlAuto = (int)Pha_Mac.Constants.PHG_CONTROL.CONTROL_AUTO,
		ctrlNever = (int)Pha_Mac.Constants.PHG_CONTROL.CONTROL_NEVER
	}
}
