using System.Threading.Tasks;

namespace Phs
{
    public enum HostState
    {
        NotConfigured,
        Initializing,
        Connected,
        Error
    }

    public enum HostSharingState
    {
        notSharing,
        isSharing
    }

    /// <summary>
    /// The host's services: the gateway link (pha) and whether they run.
    /// </summary>
    public class HostServices
    {
        public bool Running { get; private set; }

        public PhaHostedService pha { get; } = new PhaHostedService();

        /// <summary>Opens the gateway connections of the loaded settings.</summary>
        public async Task Start()
        {
            Running = true;
            await pha.StartAsync();
        }

        public async Task Stop()
        {
            if (!Running)
                return;
            Running = false;
            await pha.StopAsync();
        }

        public Task StopDisplayCapture()
        {
            RCMacNativeCapturing.StopDisplayCapture();
            return Task.CompletedTask;
        }
    }
}
