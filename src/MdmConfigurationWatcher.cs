/*
 * Observes two NSUserDefaults keys through key-value observing and reports each change as a
 * ConfigurationChanged event carrying the key path. StartWatching registers this object for each
 * key. ObserveValue logs the new value and raises the event. StopWatching removes the
 * registrations, logging rather than throwing when a removal fails, and disposing with disposing
 * true calls it before the base dispose.
 */
using System;
using Foundation;
using Proxy.Mono.Utility.PrxLog;
using Log = Proxy.Debug.Log;

namespace Pha_Mac
{
	public class MdmConfigurationWatcher : NSObject
	{
        /// <summary>
        /// Debug flag mask passed with every log line this class writes.
        /// </summary>
        private const ulong DebugFlagsInitialization = (ulong)Msk.INITIALIZATION;

        private readonly string[] _keysToWatch = new[] { "mdm_external_settings_url", "mdm_internal_settings_url" };

        private InstanceLogger instanceLogger;

		public void StartWatching()
		{
            Log.WriteInfo(DebugFlagsInitialization, "Starting KVO watcher for NSUserDefaults...");
            foreach (var key in _keysToWatch)
            {
                // The New option makes each change dictionary carry the new value, which
                // ObserveValue logs; no context pointer is used.
                NSUserDefaults.StandardUserDefaults.AddObserver(
                    this,
                    (NSString)key,
                    NSKeyValueObservingOptions.New,
                    IntPtr.Zero
                );
            }
        }

		public void StopWatching()
		{
			Log.WriteInfo(DebugFlagsInitialization, "Stopping KVO watcher for NSUserDefaults...");
			foreach (var key in _keysToWatch)
			{
                // A removal failure for one key is logged, and the loop still tries the other key.
                try
                {
                    NSUserDefaults.StandardUserDefaults.RemoveObserver(this, (NSString)key);
                }
                catch (Exception ex)
                {
                    Log.WriteInfo(DebugFlagsInitialization, $"Could not remove observer for key '{key}': {ex.Message}");
				}
			}
		}

		public override void ObserveValue(NSString keyPath, NSObject fromObject, NSDictionary change, IntPtr context)
        {
            Log.WriteInfo(DebugFlagsInitialization, $"KVO Change Detected: KeyPath: {keyPath}, FromObject: {fromObject}");

            // The new-value entry is checked for before it is read, and the event is raised either
            // way.
            if (change.ContainsKey(NSObject.ChangeNewKey))
            {
                var newValue = change[NSObject.ChangeNewKey];
                Log.WriteInfo(DebugFlagsInitialization, $"  New Value: {newValue}");
            }

            // Subscribers receive the observed key path as a plain string.
            OnConfigurationChanged((string)keyPath);
        }

        public event Action<string> ConfigurationChanged;

        protected virtual void OnConfigurationChanged(string key)
        {
            ConfigurationChanged?.Invoke(key);
        }

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				StopWatching();
			}

			base.Dispose(disposing);
		}

        #region private Properties

        /// <summary>
        /// Within this class this property hides the Log alias. It is created on first use, so it
        /// is bound to this instance.
        /// </summary>
        private InstanceLogger Log
        {
            get
            {
                if (instanceLogger == null)
                    instanceLogger = new InstanceLogger(Proxy.Debug.Log.Logger, this);

                return instanceLogger;
            }
        }

        #endregion
    }
}
