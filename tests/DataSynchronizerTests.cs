/*
 * Runs the plug-in end to end against the file-backed CoreService. Start writes the test's records
 * to data.json in a new scratch folder, makes that folder current and sets the plug-in up as the
 * host does; Run then runs one task and parses the file back. CoreService rewrites data.json after
 * every change, so each assertion reads the stored records by key rather than asking the service.
 * Some tests also seed or check side files in that folder whose names begin with the AppId QBX:
 * QBX_KeySet.json, which maps an old record key to the key that replaced it, and QBX_Repop.json,
 * which lists order keys.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CORE.Logging;
using CORE.Services;
using Newtonsoft.Json.Linq;
using PnP.SyncSide;
using Xunit;

// Common is static and the routines read and write the current folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QUABEBEX.SyncSide.Tests
{
	public class DataSynchronizerTests
	{
		/// <summary>
		/// Sets the plug-in up as the host does, on a fresh data file in a scratch folder that becomes
		/// the current folder.
		/// </summary>
		private static DataSynchronizer Start(string data)
		{
			// Each call makes a new, uniquely named folder, so side files left by one test never
			// reach another; nothing here deletes the folder afterwards.
			Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("syncside").FullName);
			// Round-tripping through JObject turns the literals' single quotes and unquoted names
			// into standard JSON, and a malformed literal throws here before the plug-in is
			// touched.
			File.WriteAllText("data.json", JObject.Parse(data).ToString());

			// DataSynchronizer resolves to the plug-in's class in QUABEBEX.SyncSide, because
			// enclosing namespaces are searched before the PnP.SyncSide import; the host's class
			// of that name is abstract.
			var synchronizer = new DataSynchronizer();
			// AppId QBX is the client id whose ClientKeys entries and side file names the tests
			// check.
			synchronizer.Setup(new ClientSynchronizerSetup
			{
				AppId = "QBX"
				,
				Settings = new SynchronizerSettings { SupportEmailAddress = "help@lab.test" }
				,
				CoreConnection = new CoreService("data.json")
				,
				Logger = new EventLogger()
			});
			return synchronizer;
		}

		private static JObject Run(string data, string task)
		{
			Start(data).RunTask(task);
			return ReadJson("data.json");
		}

		private static JObject ReadJson(string file)
		{
			return JObject.Parse(File.ReadAllText(file));
		}

		/// <summary>
		/// SingleOrDefault gives null when no record has the key, which the tests use to assert
		/// that a record is gone, and throws if two records share a key.
		/// </summary>
		private static JObject Record(JObject data, string resourceName, string key)
		{
			return data[resourceName].Children<JObject>().SingleOrDefault(record => (string)record["Key"] == key);
		}

		[Fact]
		public void Setup_HandsBackTheSupportAddressAndDataAccess()
		{
			var synchronizer = Start("{}");

			Assert.Equal("help@lab.test", synchronizer.SupportEmailAddress);
			Assert.IsType<ClientDataAccess>(synchronizer.DataAccess);
			// An unknown task name throws ArgumentException with the name in its message.
			Assert.Contains("Nothing", Assert.Throws<ArgumentException>(() => synchronizer.RunTask("Nothing")).Message);
		}

		[Fact]
		public void FixContactsNegitive_ReactivatesAndClearsOnlyThisClientsMinusOneKey()
		{
			// InternalStatus numbers follow PnP.PortalStatus: 0 Active, 1 Inactive, 2 Import. C1
			// carries -1 under QBX and under another client, and C2 has a real key, so only C1
			// should change, and only its QBX entry.
			var data = Run(@"{Contact:[
				{Key:'C1', InternalStatus:1, ClientKeys:{QBX:'-1', OTHER:'-1'}},
				{Key:'C2', InternalStatus:1, ClientKeys:{QBX:'K2'}}]}", "FixContactsNegitive");

			Assert.Equal(0, (int)Record(data, "Contact", "C1")["InternalStatus"]);
			Assert.Equal("", (string)Record(data, "Contact", "C1")["ClientKeys"]["QBX"]);
			Assert.Equal("-1", (string)Record(data, "Contact", "C1")["ClientKeys"]["OTHER"]);
			Assert.Equal(1, (int)Record(data, "Contact", "C2")["InternalStatus"]);
		}

		[Fact]
		public void FixContacts_ReactivatesReportingContactsAndClearsTheKeyOfThoseWithoutLimsId()
		{
			// Only Reporting contacts are in scope: C1 has a LimsId and keeps its key, C2 has none
			// and its key is cleared to an empty string, and the Physician D1 stays inactive.
			var data = Run(@"{Contact:[
				{Key:'C1', ContactType:'Reporting', LimsId:'L1', InternalStatus:1, ClientKeys:{QBX:'K1'}},
				{Key:'C2', ContactType:'Reporting', InternalStatus:1, ClientKeys:{QBX:'K2'}},
				{Key:'D1', ContactType:'Physician', InternalStatus:1, ClientKeys:{QBX:'K3'}}]}", "FixContacts");

			Assert.Equal(0, (int)Record(data, "Contact", "C1")["InternalStatus"]);
			Assert.Equal("K1", (string)Record(data, "Contact", "C1")["ClientKeys"]["QBX"]);
			Assert.Equal(0, (int)Record(data, "Contact", "C2")["InternalStatus"]);
			Assert.Equal("", (string)Record(data, "Contact", "C2")["ClientKeys"]["QBX"]);
			Assert.Equal(1, (int)Record(data, "Contact", "D1")["InternalStatus"]);
		}

		/// <summary>
		/// Order O1 (Status 2, Processed) points at contact C9, physician D9 and patient P9, none
		/// of which exist, while contact C1 has the same name and facility as the order's contact
		/// fields.
		/// </summary>
		private const string OrderWithMissingLinks = @"{
			Contact:[{Key:'C1', ContactType:'Reporting', FirstName:'Ann', LastName:'Lee', FacilityKey:'F1', InternalStatus:0}],
			TestOrder:[{Key:'O1', Status:2, NeedsReSynced:false, FacilityKey:'F1',
				ContactKey:'C9', ContactFirstName:'Ann', ContactLastName:'Lee',
				PhysicianKey:'D9', PhysicianFirstName:'Cy', PhysicianLastName:'Dunn',
				PatientKey:'P9', PatientFirstName:'Eve', PatientMrn:'M9'}]}";

		[Fact]
		public void FixTestOrderContacts_RelinksTheOrderAndRecreatesWhatIsMissing()
		{
			var data = Run(OrderWithMissingLinks, "FixTestOrderContacts");

			var order = Record(data, "TestOrder", "O1");
			Assert.Equal("C1", (string)order["ContactKey"]);
			Assert.True((bool)order["NeedsReSynced"]);
			Assert.Equal("Physician", (string)Record(data, "Contact", "D9")["ContactType"]);
			Assert.Equal("M9", (string)Record(data, "Patient", "P9")["Mrn"]);
			// The key map records that the order's old contact key C9 now points at C1.
			Assert.Equal("C1", (string)ReadJson("QBX_KeySet.json")["C9"]);
		}

		[Fact]
		public void FixTestOrderContacts_ReachesEveryOrderPastThe300OfAPage()
		{
			// 301 orders, one past a page of 300; the three-digit padding keeps CoreService's key
			// order the same as the number order, so O300 is the one on the second page.
			var orders = string.Join(",", Enumerable.Range(0, 301).Select(i => $"{{Key:'O{i:000}', NeedsReSynced:false}}"));
			var synchronizer = Start("{TestOrder:[" + orders + "]}");
			// Seeds an entry, so the last assertion fails if the routine writes out an empty map
			// instead of the one on disk.
			File.WriteAllText("QBX_KeySet.json", "{OLD:'NEW'}");
			synchronizer.RunTask("FixTestOrderContacts");
			var data = ReadJson("data.json");

			Assert.All(data["TestOrder"], order => Assert.True((bool)order["NeedsReSynced"]));
			// No order touched the key map, and it is saved as it was.
			Assert.Equal("NEW", (string)ReadJson("QBX_KeySet.json")["OLD"]);
		}

		[Fact]
		public void SetAllResyncToFalse_ClearsTheFlagOnEveryOrder()
		{
			var data = Run("{TestOrder:[{Key:'O1', NeedsReSynced:true}, {Key:'O2', NeedsReSynced:false}]}", "SetAllResyncToFalse");

			Assert.All(data["TestOrder"], order => Assert.False((bool)order["NeedsReSynced"]));
		}

		[Fact]
		public void RePop_RepairsOnlyTheListedOrders()
		{
			var synchronizer = Start("{TestOrder:[{Key:'O1', Status:2, PatientKey:'P1'}, {Key:'O2', Status:2, PatientKey:'P2'}]}");
			// A JSON array of order keys; O1 is left out, so no patient P1 may be created for it.
			File.WriteAllText("QBX_Repop.json", "['O2']");
			synchronizer.RunTask("RePop");
			var data = ReadJson("data.json");

			Assert.Null(Record(data, "Patient", "P1"));
			Assert.NotNull(Record(data, "Patient", "P2"));
			Assert.True((bool)Record(data, "TestOrder", "O2")["NeedsReSynced"]);
		}

		[Theory]
		[InlineData("RemoveDuplicateContacts", "Reporting", "ContactKey")]
		[InlineData("RemoveDuplicatePhysicians", "Physician", "PhysicianKey")]
		public void RemoveDuplicates_KeepsTheOneWithLimsIdMovesTheOrdersSkipsAnUnusedDraftAndMergesAUsedOne(string task, string contactType, string orderField)
		{
			// contactType and orderField switch the same data between Reporting contacts with
			// ContactKey and physicians with PhysicianKey. A1 and A2 differ only in the case of
			// FirstName, yet the test expects them treated as one, with A2, the one with a LimsId,
			// surviving.
			var data = Run(@"{
				Contact:[
					{Key:'A1', ContactType:'" + contactType + @"', FirstName:'Ann', LastName:'Lee', FacilityKey:'F1', InternalStatus:0, NeedsReSynced:false},
					{Key:'A2', ContactType:'" + contactType + @"', FirstName:'ann', LastName:'Lee', FacilityKey:'F1', LimsId:'L2', InternalStatus:0, NeedsReSynced:false},
					{Key:'DRAFT1', ContactType:'" + contactType + @"', FirstName:'Dee', LastName:'Raft', FacilityKey:'F1', InternalStatus:0, NeedsReSynced:false},
					{Key:'B1', ContactType:'" + contactType + @"', FirstName:'Bo', LastName:'Ng', FacilityKey:'F1', InternalStatus:0, NeedsReSynced:false},
					{Key:'DRAFT2', ContactType:'" + contactType + @"', FirstName:'Bo', LastName:'Ng', FacilityKey:'F1', InternalStatus:0, NeedsReSynced:false}],
				TestOrder:[{Key:'O1', " + orderField + ":'A1'}, {Key:'O2', " + orderField + ":'DRAFT2'}]}", task);

			Assert.Null(Record(data, "Contact", "A1"));
			Assert.True((bool)Record(data, "Contact", "A2")["NeedsReSynced"]);
			Assert.Equal("A2", (string)Record(data, "TestOrder", "O1")[orderField]);
			Assert.Equal("A2", (string)ReadJson("QBX_KeySet.json")["A1"]);
			// A DRAFT contact that no order uses is skipped and set to Import.
			Assert.Equal(2, (int)Record(data, "Contact", "DRAFT1")["InternalStatus"]);
			// A used DRAFT contact is replaced once, and its copy is merged into the survivor.
			Assert.Equal("B1", (string)Record(data, "TestOrder", "O2")[orderField]);
			// Sorted keys show exactly what remains: A1 and DRAFT2 are gone.
			Assert.Equal(new[] { "A2", "B1", "DRAFT1" }, data["Contact"].Select(contact => (string)contact["Key"]).OrderBy(key => key));
		}

		[Fact]
		public async Task Repair_DeletesInactiveNonArFacilitiesFromTheKeyOnAndEnds()
		{
			// InternalStatus here follows CORE.Enums.PortalStatus, 0 Active and 1 Inactive. The
			// expected result keeps 1700 though it is inactive and in TX, so it lies before the
			// key the deletion starts from; 1733 stays as AR and 1900 as Active.
			var synchronizer = Start(@"{Facility:[
				{Key:'FIDAR200001700', State:'TX', InternalStatus:1},
				{Key:'FIDAR200001733', State:'AR', InternalStatus:1},
				{Key:'FIDAR200001800', State:'TX', InternalStatus:1},
				{Key:'FIDAR200001900', State:'TX', InternalStatus:0}]}");

			// A TimeoutException here means Repair did not end.
			await Task.Run(() => synchronizer.RunTask("Repair")).WaitAsync(TimeSpan.FromSeconds(30));
			var keys = ReadJson("data.json")["Facility"].Select(facility => (string)facility["Key"]);
			Assert.Equal(new[] { "FIDAR200001700", "FIDAR200001733", "FIDAR200001900" }, keys);
			// The deleted records are written to a fixed absolute path outside the scratch folder,
			// so the test reads them from there.
			Assert.Contains("FIDAR200001800", File.ReadAllText("c:\\Temp\\Region.BadFaclity.Deleted.20200826.json"));
		}

		[Fact]
		public void Resync_FlagsEveryOrder()
		{
			// Both orders end flagged, whatever their flag was before.
			var data = Run("{TestOrder:[{Key:'O1', NeedsReSynced:false}, {Key:'O2', NeedsReSynced:true}]}", "Resync");

			Assert.All(data["TestOrder"], order => Assert.True((bool)order["NeedsReSynced"]));
		}
	}
}
