using System.Collections.Generic;

namespace Proxy.Mono.Host.PhSettings
{
	/// <summary>
	/// A screen profile. BandwidthLimit is in bytes per second, -1 for unlimited.
	/// </summary>
	public class UserModeProfile
	{
		int imageQuality = 75, captureFrequency = 10, bandwidthLimit = -1;
		internal Settings Owner;

		public UserModeProfile()
		{
		}

		public UserModeProfile(int imageQuality, int captureFrequency, int bandwidthLimit)
		{
			this.imageQuality = imageQuality;
			this.captureFrequency = captureFrequency;
			this.bandwidthLimit = bandwidthLimit;
		}

		// A change is saved at once. It raises no event: Apply in the settings window writes the
		// three values one after the other and a reload in between would undo the rest.
		public int ImageQuality { get { return imageQuality; } set { imageQuality = value; Owner?.Save(); } }
		public int CaptureFrequency { get { return captureFrequency; } set { captureFrequency = value; Owner?.Save(); } }
		public int BandwidthLimit { get { return bandwidthLimit; } set { bandwidthLimit = value; Owner?.Save(); } }
	}

	/// <summary>
	/// The five profiles by key: "1" Screen Only, "2" Screen and Voice, "3" Screen, Voice,
	/// Video, "4" Full multimedia and "0" Custom, the only one the user edits.
	/// </summary>
	public class UserModeProfiles
	{
		readonly Dictionary<string, UserModeProfile> profiles = new Dictionary<string, UserModeProfile>();
		readonly Settings owner;

		internal UserModeProfiles(Settings owner)
		{
			this.owner = owner;
			Reset();
		}

		public UserModeProfile ByKey(string key)
		{
			UserModeProfile profile;
			return key != null && profiles.TryGetValue(key, out profile) ? profile : null;
		}

		internal Dictionary<string, UserModeProfile> AsDictionary()
		{
			return new Dictionary<string, UserModeProfile>(profiles);
		}

		internal void Reset()
		{
			Set("0", new UserModeProfile(75, 10, -1));
			Set("1", new UserModeProfile(75, 10, -1));
			Set("2", new UserModeProfile(60, 8, 100 * 1024));
			Set("3", new UserModeProfile(50, 5, 60 * 1024));
			Set("4", new UserModeProfile(40, 5, 30 * 1024));
		}

		internal void Set(string key, UserModeProfile profile)
		{
			profile.Owner = owner;
			profiles[key] = profile;
		}
	}
}
