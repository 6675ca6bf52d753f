// Stand-in for the sync-side host (PnP.SyncSide), which can't be had here: the base class and the
// setup it hands a plug-in.
using CORE.Logging;
using CORE.Services;

namespace PnP.SyncSide
{
	/// <summary>
	/// The host's access to a client's data. Nothing in the project calls a member of it.
	/// </summary>
	public interface IClientAccess
	{
	}

	public class SynchronizerSettings
	{
		public string SupportEmailAddress { get; set; }
	}

	public class ClientSynchronizerSetup
	{
		public string AppId { get; set; }
		public SynchronizerSettings Settings { get; set; }
		public CoreService CoreConnection { get; set; }
		public EventLogger Logger { get; set; }
	}

	public abstract class DataSynchronizer
	{
		public abstract string SupportEmailAddress { get; }

		public abstract IClientAccess DataAccess { get; }

		public virtual void Setup(ClientSynchronizerSetup setupInfo)
		{
		}
	}
}
