using System.Reflection;
using System.Text;

namespace Proxy.Mono.Common.Host
{
    public enum HostServerPlatform
    {
        Host,
        MAC
    }

    public enum HostServerMode
    {
        /// <summary>The installed host (context "Root", settings editable).</summary>
        Remote,
        /// <summary>Host on demand, started by a URL or a settings file.</summary>
        INITIAL_STATE_FROM_STARTED_BY_URL_PS,
        UINEW,
        hsrvModeRoot = Remote
    }

    /// <summary>
    /// How the host was asked to run: its mode, context and where its settings come from.
    /// Instance is the state the running host accepted (AppController.SetInitialState copies into it).
    /// </summary>
    public class HostModuleState
    {
        public const string CONTEXT_ASK = "ask";
        public const string CONTEXT_PERSIST = "persist";
        public const string CONTEXT_ONDEMAND = "ondemand";

        static HostModuleState instance;

        public static HostModuleState Instance
        {
            get { return instance ?? (instance = new HostModuleState(HostServerPlatform.Host, HostServerMode.Remote)); }
        }

        public HostModuleState(HostServerPlatform platform, HostServerMode mode)
        {
            Platform = platform;
            ServerMode = mode;
        }

        public HostServerPlatform Platform { get; set; }
        public HostServerMode ServerMode { get; set; }
        public string WebConsoleURL { get; set; }
        public string WebConsolAppsURL { get; set; }
        public string Context { get; set; }
        public string HODSettingsFile { get; set; }
        public string HODSettingsUrl { get; set; }
        public string HODSettingsBlob { get; set; }
        public string HODVersion { get; set; }
        public string GatewayWorkstationID { get; set; }
        public string MDMExternalSettingsUrl { get; set; }
        public string MDMInternalSettingsUrl { get; set; }
        public string DebugValue { get; set; }
        public bool DebugMode { get; set; }
        public bool RegisterURL { get; set; }
        public bool FromCommandLine { get; set; }
        public int FromOtherInstance { get; set; }

        public void CopyFrom(HostModuleState other)
        {
            foreach (var p in typeof(HostModuleState).GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (p.CanWrite)
                    p.SetValue(this, p.GetValue(other));
        }

        /// <summary>Names the mode and every property that is set, e.g. "Remote {Context=persist, DebugMode=True}".</summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var p in typeof(HostModuleState).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!p.CanWrite || p.Name == nameof(ServerMode))
                    continue;
                object v = p.GetValue(this);
                if (v == null || v.Equals(false) || v.Equals(0))
                    continue;
                sb.Append(sb.Length == 0 ? "" : ", ").Append(p.Name).Append('=').Append(v);
            }
            return string.Format("{0} {{{1}}}", ServerMode, sb);
        }
    }
}
