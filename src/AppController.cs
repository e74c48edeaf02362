using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AppKit;
using Phs;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Host.PhServer;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Utility.PrxLog;

namespace Pha_Mac
{
    /// <summary>
    /// The host's controller: start and end, the services, the host's state for the
    /// status panel, and the windows that the program opens from code.
    /// </summary>
    public class AppController
    {
        static AppController instance;

        public static AppController Instance
        {
            get { return instance ?? (instance = new AppController()); }
        }

        InstanceLogger instanceLogger;
        MainWindowController mainWindowController;
        HostSettingsController hostSettingsController;
        ViewActiveUsersController viewActiveUsersController;

        private InstanceLogger Log
        {
            get { return instanceLogger ?? (instanceLogger = new InstanceLogger(Proxy.Debug.Log.Logger, this)); }
        }

        public HostServices Services { get; } = new HostServices();

        public bool SystemIsSuspending { get; set; }
        public bool ScreenIsAsleep { get; set; }
        public bool Active { get; set; } = true;
        bool updating;

        /// <summary>
        /// Set by the settings window before it writes a setting. Once the write is done, the running
        /// services get the change (the host status goes to the gateways again) and the flag clears.
        /// </summary>
        public bool Updating
        {
            set
            {
                if (!value || updating)
                {
                    updating = value;
                    return;
                }
                updating = true;
                NSApplication.SharedApplication.BeginInvokeOnMainThread(async () =>
                {
                    updating = false;
                    if (Services.Running)
                        await Services.pha.ResendHostStatusToGateways();
                });
            }
        }
        public bool IsClosing { get; private set; }

        #region Start and end

        /// <summary>Loads the saved root settings.</summary>
        public void PreInitializeModuleState()
        {
            Settings.Load();
            Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "PreInitializeModuleState loaded {0}", Settings.SettingsFilePath);
        }

        public void SetInitialState(HostModuleState state)
        {
            HostModuleState.Instance.CopyFrom(state);
        }

        public void PostInitializeModuleState()
        {
            Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "PostInitializeModuleState {0}", HostModuleState.Instance);
        }

        /// <summary>Starts the services, then shows the status panel.</summary>
        public async Task InitializeHost()
        {
            await Services.Start();
            mainWindowController = new MainWindowController();
            mainWindowController.Window.MakeKeyAndOrderFront(null);
            mainWindowController.Window.OrderFrontRegardless();
            Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "InitializeHost done, services running: {0}", Services.Running);
        }

        public void DoQuit()
        {
            Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "DoQuit");
            NSApplication.SharedApplication.InvokeOnMainThread(() => NSApplication.SharedApplication.Terminate(NSApplication.SharedApplication));
        }

        /// <summary>Called from WillTerminate: stops the services, closes the status panel and saves the settings.</summary>
        public void AppClosing()
        {
            Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "AppClosing");
            IsClosing = true;
            // Run off the main thread so that the stop's continuations need not wait for the main loop.
            Task.Run(() => Services.Stop()).Wait(TimeSpan.FromSeconds(5));
            mainWindowController?.AppClosing();
            Settings.Instance.Save();
        }

        public void ShowAboutDialogModal(bool showCmdLineHelp)
        {
            var alert = new NSAlert()
            {
                MessageText = string.Format("Host version {0}", PrxConfig.Global.Version),
                InformativeText = showCmdLineHelp ? ((AppDelegate)NSApplication.SharedApplication.Delegate).GetCmdLineHelp() : "",
                AlertStyle = NSAlertStyle.Warning
            };
            alert.AddButton("OK");
            alert.RunModal();
        }

        #endregion

        #region State

        /// <summary>NotConfigured with no gateways, Error when any has an error status, Initializing while any is pending, else Connected.</summary>
        public HostState State
        {
            get
            {
                if (Settings.Instance.GatewayConfigs.Count == 0)
                    return HostState.NotConfigured;
                bool pending = false;
                foreach (var gw in Settings.Instance.GatewayConfigs)
                {
                    if (gw.LastStatus == Pha.Service.PHA_SERVER_CONNECT_RESULT.ModelsPending)
                        pending = true;
                    else if (gw.LastStatus != Pha.Service.PHA_SERVER_CONNECT_RESULT.ModelsSucceeded)
                        return HostState.Error;
                }
                return pending ? HostState.Initializing : HostState.Connected;
            }
        }

        public HostSharingState SharingState
        {
            get { return ActiveUsers.Instance.Records.Count > 0 ? HostSharingState.isSharing : HostSharingState.notSharing; }
        }

        /// <summary>Reconnects the gateways so that a changed certificate action takes effect.</summary>
        public async Task OnCertErrorActionChanged()
        {
            await Services.pha.StopAsync();
            await Services.pha.StartAsync();
        }

        #endregion

        #region Windows and sessions

        public void ShowPreferences()
        {
            if (hostSettingsController == null)
            {
                hostSettingsController = new HostSettingsController();
                // The controller follows the settings only while its window is open: a new one opens next time.
                hostSettingsController.Window.WillClose += (sender, e) => hostSettingsController = null;
            }
            hostSettingsController.Window.MakeKeyAndOrderFront(null);
            NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
        }

        /// <summary>
        /// Opens the active users window and answers true when this call opened it; with close set,
        /// only refreshes a window that is open.
        /// </summary>
        public bool ShowActiveUsers(bool close = false)
        {
            if (viewActiveUsersController != null)
            {
                viewActiveUsersController.RefreshUI();
                if (!close)
                    viewActiveUsersController.Window.MakeKeyAndOrderFront(null);
                return false;
            }
            if (close)
                return false;
            viewActiveUsersController = new ViewActiveUsersController("Active Users");
            viewActiveUsersController.Window.WillClose += (sender, e) => viewActiveUsersController = null;
            viewActiveUsersController.Window.MakeKeyAndOrderFront(null);
            return true;
        }

        /// <summary>Ends every session and tells the gateways.</summary>
        public void TerminateConnection()
        {
            Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "TerminateConnection");
            foreach (var record in ActiveUsers.Instance.Records)
                _ = EndSession(record);
        }

        /// <summary>
        /// Ends the context's sessions, then removes the context, which closes its gateway
        /// connections; a host on demand with no context left quits.
        /// </summary>
        public async void StopSharing(string context)
        {
            Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "StopSharing {0}", context);
            foreach (var record in SessionsOf(gc => gc.SettingsContext == context))
                await EndSession(record);
            SettingsContextManager.Instance.RemoveContext(context);
            if (HostModuleState.Instance.ServerMode == HostServerMode.INITIAL_STATE_FROM_STARTED_BY_URL_PS
                && SettingsContextManager.Instance.GetAllContexts().Count == 0)
                DoQuit();
        }

        /// <summary>Asks the user; answers the 1-based button pressed, 0 when the window was closed.</summary>
        public static async Task<int> AskUserAsync(string question, string[] buttons)
        {
            // Callers may be on the thread pool (the MDM reload downloads there); windows live on the main thread.
            AskUserAsyncController ctrl = null;
            NSApplication.SharedApplication.InvokeOnMainThread(() =>
            {
                ctrl = new AskUserAsyncController("Host", question, NSAlertStyle.Warning, buttons);
                ctrl.Window.MakeKeyAndOrderFront(null);
                ctrl.Window.OrderFrontRegardless();
                ctrl.Window.Level = NSWindowLevel.ModalPanel;
                NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
            });
            return await ctrl.GetAnswer();
        }

        #endregion

        #region Gateway requests and sessions

        /// <summary>The gateway of each session.</summary>
        readonly Dictionary<ActiveUserRecord, GatewayConfig> sessions = new Dictionary<ActiveUserRecord, GatewayConfig>();
        /// <summary>The permission prompt open for a gateway.</summary>
        readonly Dictionary<GatewayConfig, PermissionPrompt> prompts = new Dictionary<GatewayConfig, PermissionPrompt>();

        class PermissionPrompt
        {
            public PermissionToConnectController Controller;
            public Task Closed;
            public readonly List<string> Users = new List<string>();
        }

        // The service raises its events on the main thread.
        AppController()
        {
            Services.pha.ConnectRequested += OnConnectRequested;
            Services.pha.DisconnectReceived += OnDisconnectReceived;
        }

        /// <summary>
        /// A gateway asks to let a user in: ptNone lets the user in, else the permission prompt
        /// decides. A user let in becomes an active user, shown in the active users window.
        /// </summary>
        async Task<bool> OnConnectRequested(GatewayConfig gc, string user, string address, bool control)
        {
            Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "Gateway {0} asks to let {1} in from {2}, control {3}", gc.Name, user, address, control);
            if (Settings.Instance.Permission != (int)PermitState.ptNone && !await AskPermissionToConnect(gc, user))
                return false;
            // The connection may have ended while the prompt was open.
            if (!gc.IsConnectionActive)
                return false;
            var record = new ActiveUserRecord
            {
                AuthenticatedName = user,
                Address = address,
                Gateway = gc.Name,
                ActiveServices = control ? HaServiceType.msRCONTROL_CONNECT : HaServiceType.msNONE
            };
            sessions[record] = gc;
            ActiveUsers.Instance.Add(record);
            ShowActiveUsers();
            return true;
        }

        /// <summary>
        /// Shows the permission prompt for the gateway, or adds the user to the one open for it,
        /// and answers when it closes; a user whose request the gateway withdrew meanwhile is not
        /// let in.
        /// </summary>
        async Task<bool> AskPermissionToConnect(GatewayConfig gc, string user)
        {
            PermissionPrompt prompt;
            bool open = !prompts.TryGetValue(gc, out prompt);
            if (open)
            {
                int permission = Settings.Instance.Permission;
                int time = permission == (int)PermitState.ptGranted ? Settings.Instance.GrantTime : Settings.Instance.RequestTime;
                var closed = new TaskCompletionSource<bool>();
                prompt = new PermissionPrompt { Controller = new PermissionToConnectController(permission, time, gc.Name), Closed = closed.Task };
                prompts[gc] = prompt;
                prompt.Controller.Window.WillClose += (sender, e) =>
                {
                    prompts.Remove(gc);
                    closed.TrySetResult(true);
                };
            }
            prompt.Users.Add(user);
            prompt.Controller.AddUserToMessage(user);
            if (open)
                ShowInFront(prompt.Controller.Window);
            await prompt.Closed;
            return prompt.Controller.Granted && prompt.Users.Contains(user);
        }

        static void ShowInFront(NSWindow window)
        {
            window.MakeKeyAndOrderFront(null);
            window.OrderFrontRegardless();
            window.Level = NSWindowLevel.ModalPanel;
            NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
        }

        /// <summary>A gateway ended a user's session, or withdrew the request.</summary>
        void OnDisconnectReceived(GatewayConfig gc, string user)
        {
            PermissionPrompt prompt;
            if (prompts.TryGetValue(gc, out prompt) && prompt.Users.Remove(user))
                prompt.Controller.RemoveUserFromMessage(user);
            foreach (var record in SessionsOf(g => g == gc).Where(r => r.AuthenticatedName == user))
            {
                sessions.Remove(record);
                ActiveUsers.Instance.Remove(record);
            }
        }

        /// <summary>Removes the session and tells the gateways that it ends.</summary>
        async Task EndSession(ActiveUserRecord record)
        {
            sessions.Remove(record);
            ActiveUsers.Instance.Remove(record);
            await Services.pha.SendDisconnect(record.AuthenticatedName);
        }

        List<ActiveUserRecord> SessionsOf(Func<GatewayConfig, bool> gateway)
        {
            return sessions.Where(s => gateway(s.Value)).Select(s => s.Key).ToList();
        }

        #endregion
    }
}
