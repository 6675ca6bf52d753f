using System;
using System.Linq;
using CORE.Logging;
using CORE.Services;
using PnP.SyncSide;

// Does the host's part: hands the plug-in its setup, then runs each named task in order.
if (args.Length < 4)
{
	Console.WriteLine("Usage: <ClientId> <SupportEmailAddress> <data.json> <Task> [<Task>...]");
	return 1;
}

var synchronizer = new QUABEBEX.SyncSide.DataSynchronizer();
synchronizer.Setup(new ClientSynchronizerSetup
{
	AppId = args[0]
	,
	Settings = new SynchronizerSettings { SupportEmailAddress = args[1] }
	,
	CoreConnection = new CoreService(args[2])
	,
	Logger = new EventLogger()
});
Console.WriteLine("Support: " + synchronizer.SupportEmailAddress);

foreach (var task in args.Skip(3))
	synchronizer.RunTask(task);

return 0;
