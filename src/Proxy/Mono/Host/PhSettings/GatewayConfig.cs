using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Proxy.Mono.Host.Gateway;
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Host.PhSettings
{
	/// <summary>
	/// One gateway of the settings. The members the settings file keeps are those without
	/// JsonIgnore; the rest is the state of the gateway link.
	/// </summary>
	public class GatewayConfig
	{
		public string StationSpecifier { get; set; } = "";
		public string Protocol { get; set; } = "WSS";
		public int Port { get; set; }
		public int ControlMode { get; set; } = (int)GatewayControlMode.ctrlFullControl;
		public int SecurityModel { get; set; }
		public string Key { get; set; } = "";
		public ProxyCertError CertError { get; set; }

		/// <summary>
		/// "" (or "Root") for the root settings, else the name of the context the gateway came from.
		/// </summary>
		[JsonIgnore] public string SettingsContext { get; set; } = "";
		[JsonIgnore] public string Address { get; set; } = "";
		[JsonIgnore] public string Name { get; set; } = "";
		[JsonIgnore] public Guid GatewayGUID { get; set; }
		[JsonIgnore] public int LastStatus { get; set; } = (int)ConnectionStatus.ptStsPending;
		[JsonIgnore] public DateTime LastUpdate { get; set; } = DateTime.FromFileTime(0);
		[JsonIgnore] public DateTime LastConnect { get; set; } = DateTime.FromFileTime(0);
		[JsonIgnore] public bool IsConnectionActive { get; set; }
		[JsonIgnore] public bool IsControlConnection { get; set; }
		[JsonIgnore] public bool IsDuplicate { get; set; }
		[JsonIgnore] public int Ordinal { get; set; }
		[JsonIgnore] public string StatusReportingProtocol { get; set; } = "";
	}

	/// <summary>
	/// The ordered gateway list of the settings. Enumeration walks a copy, so the gateway link
	/// may change the list meanwhile.
	/// </summary>
	public class GatewayConfigs : IEnumerable<GatewayConfig>
	{
		readonly List<GatewayConfig> list = new List<GatewayConfig>();
		readonly Settings owner;

		internal GatewayConfigs(Settings owner)
		{
			this.owner = owner;
		}

		public int Count
		{
			get { lock (list) return list.Count; }
		}

		public GatewayConfig this[int index]
		{
			get { lock (list) return list[index]; }
		}

		public GatewayConfig[] CopyToArray()
		{
			lock (list) return list.ToArray();
		}

		public IEnumerator<GatewayConfig> GetEnumerator()
		{
			return ((IEnumerable<GatewayConfig>)CopyToArray()).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public void MoveUp(int index)
		{
			Swap(index - 1);
		}

		public void MoveDown(int index)
		{
			Swap(index);
		}

		// Swaps the gateways at first and first + 1.
		void Swap(int first)
		{
			lock (list)
			{
				if (first < 0 || first + 1 >= list.Count) return;
				var g = list[first];
				list[first] = list[first + 1];
				list[first + 1] = g;
				Renumber();
			}
			owner.Changed(SettingsEvents.seGatewayConfigs);
		}

		/// <summary>
		/// Removes the gateways that match remove (when given), then inserts add (when given) at
		/// index (-1 appends), and raises seGatewayConfigs when the list changed.
		/// </summary>
		internal void Update(Predicate<GatewayConfig> remove, int index, IEnumerable<GatewayConfig> add)
		{
			int count;
			lock (list)
			{
				count = remove != null ? list.RemoveAll(remove) : 0;
				if (add != null)
				{
					int before = list.Count;
					list.InsertRange(index < 0 || index > list.Count ? list.Count : index, add);
					count += list.Count - before;
				}
				Renumber();
			}
			if (count > 0)
				owner.Changed(SettingsEvents.seGatewayConfigs);
		}

		// Ordinal is the position in the list; a gateway is a duplicate when an earlier one of
		// the same context has the same station, protocol and port.
		void Renumber()
		{
			for (int i = 0; i < list.Count; i++)
			{
				var g = list[i];
				g.Ordinal = i;
				g.IsDuplicate = list.FindIndex(0, i, o => o.SettingsContext == g.SettingsContext && o.Port == g.Port
					&& string.Equals(o.Protocol, g.Protocol, StringComparison.OrdinalIgnoreCase)
					&& string.Equals(o.StationSpecifier, g.StationSpecifier, StringComparison.OrdinalIgnoreCase)) >= 0;
			}
		}
	}
}
