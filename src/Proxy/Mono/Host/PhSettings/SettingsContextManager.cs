using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Proxy.Mono.Host.PhSettings
{
	/// <summary>
	/// The settings of a context other than the root (a host on demand's web console URL). It is
	/// not saved; its gateways are in Settings.GatewayConfigs with SettingsContext = Context.
	/// </summary>
	public class SettingsContext
	{
		public string Context { get; set; }
		public string WorkstationID { get; set; }
		public string HostPIN { get; set; }
		public string StationName { get; set; }
		public Dictionary<string, string> ExtensionTags { get; set; }
	}

	public class SettingsContextManager
	{
		public static SettingsContextManager Instance { get; private set; } = new SettingsContextManager();

		readonly List<SettingsContext> contexts = new List<SettingsContext>();

		/// <summary>
		/// "", null and "Root" (any case) name the root settings.
		/// </summary>
		public static bool IsRoot(string context)
		{
			return string.IsNullOrEmpty(context) || context.Equals(Settings.RootContext, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Reads a settings document into a context: the root one replaces the root settings and
		/// saves them, any other becomes (or replaces) a SettingsContext with its gateways.
		/// fromMdm tells where the document came from; it does not change how it is read.
		/// </summary>
		/// <returns>False when json is not a settings document.</returns>
		public bool LoadSettingsContext(string context, string json, bool fromMdm)
		{
			var doc = SettingsDocument.Parse(json);
			if (doc == null) return false;
			if (IsRoot(context))
			{
				Settings.Instance.Apply(doc, true);
				return true;
			}
			var old = GetContext(context);
			var ctx = new SettingsContext
			{
				Context = context,
				WorkstationID = !string.IsNullOrEmpty(doc.WorkstationID) ? doc.WorkstationID
					: old != null ? old.WorkstationID : Guid.NewGuid().ToString().ToUpperInvariant(),
				HostPIN = doc.HostPIN ?? "",
				StationName = doc.StationName ?? "",
				ExtensionTags = doc.ExtensionTags ?? new Dictionary<string, string>()
			};
			lock (contexts)
			{
				contexts.Remove(old);
				contexts.Add(ctx);
			}
			foreach (var g in doc.Gateways ?? new List<GatewayConfig>())
				g.SettingsContext = context;
			Settings.Instance.GatewayConfigs.Update(g => g.SettingsContext == context, -1, doc.Gateways);
			return true;
		}

		/// <summary>
		/// The contexts other than the root.
		/// </summary>
		public List<SettingsContext> GetAllContexts()
		{
			lock (contexts) return new List<SettingsContext>(contexts);
		}

		public SettingsContext GetContext(string context)
		{
			lock (contexts) return contexts.Find(c => c.Context == context);
		}

		/// <summary>
		/// Drops a context and its gateways.
		/// </summary>
		public void RemoveContext(string context)
		{
			lock (contexts) contexts.RemoveAll(c => c.Context == context);
			Settings.Instance.GatewayConfigs.Update(g => g.SettingsContext == context, -1, null);
		}

		/// <summary>
		/// The context's station name (the root's for the root or an unknown context) with each
		/// %NAME% replaced by the extension tag of that name, else COMPUTERNAME, USERNAME or an
		/// environment variable; unknown names stay as written. An empty name gives the machine
		/// name.
		/// </summary>
		public string GetStationNameEvaluated(string context)
		{
			var ctx = IsRoot(context) ? null : GetContext(context);
			string name = ctx != null ? ctx.StationName : Settings.Instance.StationName;
			var tags = ctx != null ? ctx.ExtensionTags : Settings.Instance.ExtensionTagsAsDictionary;
			if (string.IsNullOrEmpty(name)) return Environment.MachineName;
			return Regex.Replace(name, "%([^%]+)%", m =>
			{
				string key = m.Groups[1].Value, value;
				if (tags.TryGetValue(key, out value)) return value;
				if (key.Equals("COMPUTERNAME", StringComparison.OrdinalIgnoreCase)) return Environment.MachineName;
				if (key.Equals("USERNAME", StringComparison.OrdinalIgnoreCase)) return Environment.UserName;
				return Environment.GetEnvironmentVariable(key) ?? m.Value;
			});
		}
	}
}
