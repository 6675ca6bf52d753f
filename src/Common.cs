using CORE.Logging;
using CORE.Services;
using PnP.SyncSide;

namespace QUABEBEX.SyncSide
{
	/// <summary>
	/// What the host hands the plug-in at Setup, kept for the repair routines.
	/// </summary>
	public static class Common
	{
		public static string ClientId { get; set; }

		public static SynchronizerSettings Settings { get; set; }

		public static CoreService Core { get; set; }

		public static EventLogger Logger { get; set; }

		public static IClientAccess ClientAccess { get; } = new ClientDataAccess();
	}
}
