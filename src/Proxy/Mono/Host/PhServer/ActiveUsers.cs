using System;
using System.Collections.Generic;

namespace Proxy.Mono.Host.PhServer
{
	/// <summary>
	/// PermitState: ptNone lets a connection in without asking; with ptRequest the prompt's
	/// countdown ends in rejection, with ptGranted in acceptance.
	/// </summary>
	public enum PermitState
	{
		ptNone = 0,
		ptRequest = 1,
		ptGranted = 2
	}

	[Flags]
	public enum HaServiceType
	{
		msNONE = 0,
		msRCONTROL_CONNECT = 1
	}

	/// <summary>
	/// A remote user let in through a gateway.
	/// </summary>
	public class ActiveUserRecord
	{
		public string AuthenticatedName { get; set; }
		public string Address { get; set; }
		public string Gateway { get; set; }
		public HaServiceType ActiveServices { get; set; }
	}

	public class ActiveUserEventArgs : EventArgs
	{
		public ActiveUserEventArgs(ActiveUserRecord record)
		{
			Record = record;
		}

		public ActiveUserRecord Record { get; private set; }
	}

	/// <summary>
	/// The sessions the host serves. Records hands out a copy of the list.
	/// </summary>
	public class ActiveUsers
	{
		public static ActiveUsers Instance { get; private set; } = new ActiveUsers();

		readonly List<ActiveUserRecord> records = new List<ActiveUserRecord>();

		public event EventHandler<ActiveUserEventArgs> ActiveUserAdded;
		public event EventHandler<ActiveUserEventArgs> ActiveUserRemoved;
		public event EventHandler<ActiveUserEventArgs> ActiveUserChanged;
		public event EventHandler RecordsChanged;

		public List<ActiveUserRecord> Records
		{
			get { lock (records) return new List<ActiveUserRecord>(records); }
		}

		public void Add(ActiveUserRecord record)
		{
			lock (records) records.Add(record);
			ActiveUserAdded?.Invoke(this, new ActiveUserEventArgs(record));
		}

		public bool Remove(ActiveUserRecord record)
		{
			bool removed;
			lock (records) removed = records.Remove(record);
			if (removed)
				ActiveUserRemoved?.Invoke(this, new ActiveUserEventArgs(record));
			return removed;
		}
	}
}
