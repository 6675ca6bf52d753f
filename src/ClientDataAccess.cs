using PnP.SyncSide;

namespace QUABEBEX.SyncSide
{
	/// <summary>
	/// The plug-in's client access, which DataAccess hands the host. Nothing in the project calls a
	/// member of IClientAccess.
	/// </summary>
	public class ClientDataAccess : IClientAccess
	{
	}
}
