using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Proxy.Mono.Host.PhServer;

namespace Proxy.Mono.Host.PhSettings
{
	/// <summary>
	/// The ids SettingsChangedOccasionally carries.
	/// </summary>
	public enum SettingsEvents
	{
		seStationName,
		seWebSessionKey,
		seHostNotifications,
		seHostPIN,
		seWorkstationIDString,
		seUserModeProfiles,
		sePermission,
		seGrantTime,
		seRequestTime,
		seEnabledGateways,
		seGatewayConfigs,
		seExtensionTagsAsString
	}

	[Flags]
	public enum HostNotifications
	{
		None = 0,
		EnablePopups = 1
	}

	/// <summary>
	/// A settings document: the settings file and the documents of LoadSettingsContext. A member
	/// that is missing (null) keeps its default.
	/// </summary>
	public class SettingsDocument
	{
		public string StationName { get; set; }
		public string HostPIN { get; set; }
		public string WorkstationID { get; set; }
		public int? HostNotifications { get; set; }
		public int? Permission { get; set; }
		public int? GrantTime { get; set; }
		public int? RequestTime { get; set; }
		public string CurrentProfileKey { get; set; }
		public Dictionary<string, UserModeProfile> UserModeProfiles { get; set; }
		public Dictionary<string, string> ExtensionTags { get; set; }
		public List<GatewayConfig> Gateways { get; set; }

		static readonly JsonSerializerOptions options = new JsonSerializerOptions
		{
			PropertyNameCaseInsensitive = true,
			ReadCommentHandling = JsonCommentHandling.Skip,
			AllowTrailingCommas = true,
			WriteIndented = true,
			DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
			Converters = { new JsonStringEnumConverter() }
		};

		/// <summary>
		/// The document, or null when the text is not one.
		/// </summary>
		public static SettingsDocument Parse(string json)
		{
			if (string.IsNullOrWhiteSpace(json)) return null;
			try
			{
				return JsonSerializer.Deserialize<SettingsDocument>(json, options);
			}
			catch (JsonException)
			{
				return null;
			}
		}

		public string ToJson()
		{
			return JsonSerializer.Serialize(this, options);
		}
	}

	/// <summary>
	/// The root settings, kept in SettingsFilePath and saved on every change. Each change
	/// raises SettingsChangedOccasionally with its SettingsEvents id.
	/// </summary>
	public class Settings
	{
		public const string RootContext = "Root";

		public static Settings Instance { get; private set; } = new Settings();

		public static string SettingsFilePath
		{
			get { return Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", "Library", "Preferences", "com.brisarix", "hostagent.settings.json"); }
		}

		public event Action<int> SettingsChangedOccasionally;

		string stationName, hostPIN, workstationID, currentProfileKey;
		int hostNotifications, permission, grantTime, requestTime;
		Dictionary<string, string> tags = new Dictionary<string, string>();
		// Above 0 while a document is applied; it is saved once at the end.
		int applying;
		readonly object fileLock = new object();

		Settings()
		{
			UserModeProfiles = new UserModeProfiles(this);
			GatewayConfigs = new GatewayConfigs(this);
			Apply(new SettingsDocument(), false);
		}

		public string StationName { get { return stationName; } set { Set(ref stationName, value ?? "", SettingsEvents.seStationName); } }
		public string HostPIN { get { return hostPIN; } set { Set(ref hostPIN, value ?? "", SettingsEvents.seHostPIN); } }
		public string WorkstationID { get { return workstationID; } set { Set(ref workstationID, value ?? "", SettingsEvents.seWorkstationIDString); } }
		public string CurrentProfileKey { get { return currentProfileKey; } set { Set(ref currentProfileKey, value, SettingsEvents.seUserModeProfiles); } }
		public int HostNotifications { get { return hostNotifications; } set { Set(ref hostNotifications, value, SettingsEvents.seHostNotifications); } }
		public int Permission { get { return permission; } set { Set(ref permission, value, SettingsEvents.sePermission); } }
		public int GrantTime { get { return grantTime; } set { Set(ref grantTime, value, SettingsEvents.seGrantTime); } }
		public int RequestTime { get { return requestTime; } set { Set(ref requestTime, value, SettingsEvents.seRequestTime); } }

		public UserModeProfiles UserModeProfiles { get; private set; }
		public GatewayConfigs GatewayConfigs { get; private set; }

		/// <summary>
		/// A copy of the tags; assign the changed copy back to store it.
		/// </summary>
		public Dictionary<string, string> ExtensionTagsAsDictionary
		{
			get { lock (tags) return new Dictionary<string, string>(tags); }
			set
			{
				var copy = new Dictionary<string, string>(value ?? new Dictionary<string, string>());
				lock (tags)
				{
					if (copy.Count == tags.Count && !copy.Except(tags).Any()) return;
					tags = copy;
				}
				Changed(SettingsEvents.seExtensionTagsAsString);
			}
		}

		/// <summary>
		/// Inserts the gateway at index; -1 appends it.
		/// </summary>
		public void AddGatewayConfig(GatewayConfig config, int index)
		{
			GatewayConfigs.Update(null, index, new[] { config });
		}

		public void DeleteGatewayConfig(GatewayConfig config)
		{
			GatewayConfigs.Update(g => g == config, -1, null);
		}

		/// <summary>
		/// Saves and raises SettingsChangedOccasionally(id) after a change made to a member of a
		/// GatewayConfig (the gateway link's status fields, a certificate action).
		/// </summary>
		public void NotifySettingsChanged(SettingsEvents id)
		{
			Changed(id);
		}

		/// <summary>
		/// (Re)reads the settings file into Instance; a missing or unreadable file gives the
		/// defaults. A WorkstationID is made when none is stored.
		/// </summary>
		public static void Load()
		{
			string json = File.Exists(SettingsFilePath) ? File.ReadAllText(SettingsFilePath) : null;
			var doc = SettingsDocument.Parse(json);
			// An unreadable file is not overwritten until the next change.
			if (doc == null && json != null)
				Proxy.Debug.Log.WriteError("Settings.Load: {0} is not a settings document, the defaults are used", SettingsFilePath);
			Instance.Apply(doc ?? new SettingsDocument(), doc != null || json == null);
		}

		public void Save()
		{
			if (applying > 0) return;
			string json = ToDocument().ToJson();
			lock (fileLock)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath));
				File.WriteAllText(SettingsFilePath, json);
			}
		}

		/// <summary>
		/// Replaces the root settings by the document's (root gateways included); a missing
		/// member takes its default, a missing WorkstationID keeps the current one.
		/// </summary>
		internal void Apply(SettingsDocument doc, bool save)
		{
			applying++;
			try
			{
				ExtensionTagsAsDictionary = doc.ExtensionTags;
				StationName = doc.StationName;
				HostPIN = doc.HostPIN;
				WorkstationID = !string.IsNullOrEmpty(doc.WorkstationID) ? doc.WorkstationID
					: !string.IsNullOrEmpty(workstationID) ? workstationID : Guid.NewGuid().ToString().ToUpperInvariant();
				HostNotifications = doc.HostNotifications ?? (int)PhSettings.HostNotifications.EnablePopups;
				Permission = doc.Permission ?? (int)PermitState.ptRequest;
				GrantTime = doc.GrantTime ?? 30;
				RequestTime = doc.RequestTime ?? 30;
				UserModeProfiles.Reset();
				foreach (var p in doc.UserModeProfiles ?? new Dictionary<string, UserModeProfile>())
					UserModeProfiles.Set(p.Key, p.Value ?? new UserModeProfile());
				currentProfileKey = doc.CurrentProfileKey ?? "1";
				Changed(SettingsEvents.seUserModeProfiles);
				GatewayConfigs.Update(g => SettingsContextManager.IsRoot(g.SettingsContext), 0, doc.Gateways);
			}
			finally
			{
				applying--;
			}
			if (save) Save();
		}

		SettingsDocument ToDocument()
		{
			return new SettingsDocument
			{
				StationName = StationName,
				HostPIN = HostPIN,
				WorkstationID = WorkstationID,
				HostNotifications = HostNotifications,
				Permission = Permission,
				GrantTime = GrantTime,
				RequestTime = RequestTime,
				CurrentProfileKey = CurrentProfileKey,
				UserModeProfiles = UserModeProfiles.AsDictionary(),
				ExtensionTags = ExtensionTagsAsDictionary,
				Gateways = GatewayConfigs.Where(g => SettingsContextManager.IsRoot(g.SettingsContext)).ToList()
			};
		}

		void Set<T>(ref T field, T value, SettingsEvents id)
		{
			if (EqualityComparer<T>.Default.Equals(field, value)) return;
			field = value;
			Changed(id);
		}

		internal void Changed(SettingsEvents id)
		{
			Save();
			SettingsChangedOccasionally?.Invoke((int)id);
		}
	}
}
