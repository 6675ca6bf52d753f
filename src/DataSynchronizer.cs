/*
 * Runs one-off repair jobs against the core data store, picked by name through RunTask, on top of
 * a base synchronizer whose Setup also fills the static Common state that every job reads. Most
 * jobs page through a query of 300 records at a time, turn each JSON row into a typed record,
 * change it and write it back. Whether the page number advances depends on whether that write
 * drops the record out of the query's filter. The test-order and duplicate-contact jobs share a
 * map from removed contact keys to replacement keys, persisted per client in a JSON file. They
 * rely on ReplaceAllOrdersWithContact to repoint orders and flag them for resync, and on
 * DraftContactReplace to re-create DRAFT-keyed contacts under a new key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CORE;
using CORE.Enums;
using CORE.Logging;
using CORE.Organizations;
using CORE.Repositories;
using CORE.Serializing;
using CORE.Services;
using Newtonsoft.Json.Linq;
using PnP;
using PnP.SyncSide;

namespace QUABEBEX.SyncSide
{
	/// <summary>
	/// Synchronizer for one client that adds a set of data repair jobs to the base synchronizer;
	/// every job reads the client id, core connection and logger from the static Common class.
	/// </summary>
	public class DataSynchronizer : PnP.SyncSide.DataSynchronizer
	{
		public override string SupportEmailAddress => Common.Settings.SupportEmailAddress;

		public override IClientAccess DataAccess => Common.ClientAccess;

		/// <summary>
		/// Copies the setup values into Common before handing the same setup to the base class, so
		/// the jobs and the DataAccess property see them once setup has finished.
		/// </summary>
		public override void Setup(ClientSynchronizerSetup setupInfo)
		{
			Common.ClientId = setupInfo.AppId;
			Common.Settings = setupInfo.Settings;
			Common.Core = setupInfo.CoreConnection;
			Common.Logger = setupInfo.Logger;

			base.Setup(setupInfo);
		}

		/// <summary>
		/// Runs the repair routine of that name.
		/// </summary>
		public void RunTask(string task)
		{
			// Task names are matched exactly, case included, against the method names through
			// nameof, so renaming a method changes the name callers must send; any other name
			// throws ArgumentException.
			switch (task)
			{
				case nameof(FixContactsNegitive): FixContactsNegitive(); break;
				case nameof(FixContacts): FixContacts(); break;
				case nameof(FixTestOrderContacts): FixTestOrderContacts(); break;
				case nameof(SetAllResyncToFalse): SetAllResyncToFalse(); break;
				case nameof(RePop): RePop(); break;
				case nameof(RemoveDuplicateContacts): RemoveDuplicateContacts(); break;
				case nameof(RemoveDuplicatePhysicians): RemoveDuplicatePhysicians(); break;
				case nameof(Resync): Resync(); break;
				case nameof(Repair): Repair(); break;
				default: throw new ArgumentException("Unknown task: " + task, nameof(task));
			}
		}

		/// <summary>
		/// Reactivates every contact whose key for this client is "-1" and clears that key to an
		/// empty string.
		/// </summary>
		private void FixContactsNegitive()
		{
			var filter = new QueryFilterInfo
			{
				NumberPerPage = 300
				,
				PageNumber = 1
				,
				UseFacilityAccess = false
				,
				UseHotDate = false

				,
				ResourceName = "Contact"
			};
			// The contacts it changes still match this filter, so the page number has to advance
			// after each page; the loop ends on the first empty page.
			filter.Filters.Add(QueryFieldFilterInfo.IsNotNull("Key")); //get all
			int updated = 0;
			while (true)
			{
				var results = Common.Core.Query(filter);
				var set = results.Data;
				if (set.Count() == 0)
					return;

				foreach (JObject jo in set)
				{
					ContactInfo c = jo.ToObject<ContactInfo>();

					// Only the key stored for this client id is checked, so keys held for other
					// clients are left as they are.
					var con = c.GetClientKey(Common.ClientId);
					if (con == "-1")
					{

						c.InternalStatus = PnP.PortalStatus.Active;
						c.UpsertClientKey(Common.ClientId, "");

						Common.Core.EntityUpdate("Contact", c);
						updated++;
					}

				}
				//page up
				filter.PageNumber++;
			}

		}
		
		/// <summary>
		/// Sets every Reporting contact to Active; when a contact has no LimsId, its key for this
		/// client is also cleared to an empty string.
		/// </summary>
		private void FixContacts()
		{
			var filter = new QueryFilterInfo
			{
				NumberPerPage = 300
				,
				PageNumber = 1
				,
				UseFacilityAccess = false
				,
				UseHotDate = false

				,
				ResourceName = "Contact"
			};
			// Contacts stay Reporting after the update, so paging forward is what moves the scan
			// on.
			filter.Filters.Add(QueryFieldFilterInfo.EqualsValue("ContactType", "Reporting"));

			int updated = 0;
			while(true)
			{
				var results = Common.Core.Query(filter);
				var set = results.Data;
				if (set.Count() == 0)
					return;

				foreach(JObject jo in set)
				{
					ContactInfo c = jo.ToObject<ContactInfo>();

					if (!string.IsNullOrEmpty(c.LimsId)) 
					{

						c.InternalStatus = PnP.PortalStatus.Active;

						Common.Core.EntityUpdate("Contact", c);
						updated++;
					}
					else 
					{
						c.InternalStatus = PnP.PortalStatus.Active;
						c.UpsertClientKey(Common.ClientId, "");

						Common.Core.EntityUpdate("Contact", c);
					}

				}
				//page up
				filter.PageNumber++;
			}

		}
		
		#region Test Order QC
		/// <summary>
		/// Lazily loaded cache of old contact key to replacement key, compared without regard to
		/// case; it is written back only through SaveKeySet.
		/// </summary>
		private Dictionary<string, string> _keySet;

		private Dictionary<string, string> KeySet
		{
			get
			{
				if (_keySet == null)
				{
					// The file name is the client id followed by "_KeySet.json", so each client
					// has its own map; RemoveDuplicateContacts and RemoveDuplicatePhysicians read
					// and write the same file.
					var file = Common.ClientId + "_KeySet.json";

					_keySet = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
					// A null result leaves the map empty, so the first run starts with no
					// mappings.
					var set = FileStorage.LoadFromFile<Dictionary<string,string>>(file);
					if (set != null)
					{
						foreach (var kvp in set)
							_keySet.Add(kvp.Key, kvp.Value);
					}
				}

				return _keySet;
			}
		}

		/// <summary>
		/// Writes the whole in-memory map over the client's key-set file, which is how the mappings
		/// survive between runs.
		/// </summary>
		private void SaveKeySet()
		{
			var file = Common.ClientId + "_KeySet.json";

			FileStorage.DumpToFile(file, KeySet);
		}

		private List<string> OrdersFixed { get; set; }

		enum DidWhatEnum
		{
			Nothing
			,
			NotActive
			,
			UpdatedNoJournal
			,
			UpdateResubmit
		}
		/// <summary>
		/// Repoints one order's contact, physician and patient to records that exist, then writes
		/// the order back flagged for resync. The result tells the caller whether it was
		/// resubmitted (New or Duplicate status), updated without resubmit, or left unchanged.
		/// </summary>
		private DidWhatEnum FixTestOrder(TestOrderInfo to)
		{
			DidWhatEnum result = DidWhatEnum.Nothing;

			bool updated = false;

			try
			{
				string key = to.ContactKey;
				if (!string.IsNullOrEmpty(key))
				{
					// A key already in the map was replaced earlier, so the order takes the mapped
					// key. For example, "A" mapped to "B" gives the order "B", and every other
					// order that still points at "A" is moved to "B" as well.
					if (KeySet.ContainsKey(key))
					{
						to.ContactKey = KeySet[key];

						updated = true;

						ReplaceAllOrdersWithContact(key, to.ContactKey);
					}
					else
					{
						// An unmapped key is only replaced when no contact with that key exists;
						// an order whose contact exists is left pointing at it.
						var contact = Common.Core.Get<ContactInfo>("Contact", key);
						if (contact == null)
						{
							updated = true;
							// Finds or recreates a Reporting contact from the contact fields
							// copied onto the order. A key that differs from the old one is
							// recorded in the map so later orders with the old key take the first
							// branch.
							contact = GetOrAddReportingContactBaseOnOrder(to, KeySet);
							if (key != contact.Key)
							{
								to.ContactKey = contact.Key;

								KeySet.Add(key, contact.Key);
							}
						}
					}
				}

				key = to.PhysicianKey;
				if (!string.IsNullOrEmpty(key))
				{
					if (KeySet.ContainsKey(key))
					{
						to.PhysicianKey = KeySet[key];

						updated = true;

						ReplaceAllOrdersWithContact(key, to.PhysicianKey);
					}
					else
					{
						var contact = Common.Core.Get<ContactInfo>("Contact", key);
						if (contact == null)
						{
							updated = true;
							// Same as the contact case, but for the physician fields and the
							// Physician contact type, and every order still on the old key is
							// moved right away.
							contact = GetOrAddPhysicianContactBaseOnOrder(to, KeySet);
							if (key != contact.Key)
							{
								to.PhysicianKey = contact.Key;

								KeySet.Add(key, contact.Key);

								ReplaceAllOrdersWithContact(key, contact.Key);
							}

						}
					}
				}
				key = to.PatientKey;
				if (!string.IsNullOrEmpty(key))
				{
					// A missing patient is rebuilt from the patient fields on the order, reusing
					// the order's patient key.
					var patient = Common.Core.Get<PatientInfo>("Patient", key);

					if (patient == null)
					{
						updated = true;

						patient = GetPatientsBack(to);

						to.PatientKey = patient.Key;
					}
				}
			}
			finally
			{
				// This runs even when a lookup above throws. The order is still written with the
				// resync flag set, which removes it from the query in FixTestOrderContacts, and
				// the exception then propagates to the caller.
				to.NeedsReSynced = true;
				// New and Duplicate orders go through EntityUpdate and count as resubmitted
				// whether or not a key changed; all other orders are upserted and count as updated
				// only when a key was replaced.
				if (to.Status == TestOrderStatus.New || to.Status == TestOrderStatus.Duplicate)
				{
					result = DidWhatEnum.UpdateResubmit;
					Common.Core.EntityUpdate("TestOrder", to);
				}
				else
				{
					if (updated)
						result = DidWhatEnum.UpdatedNoJournal;

					Common.Core.Upsert("TestOrder", to, false);
				}
			}

			return result;

			
		}
		/// <summary>
		/// Runs FixTestOrder over every order not yet flagged for resync, logging progress and
		/// saving the key map every 30 minutes so a stopped run keeps the mappings gathered so far.
		/// </summary>
		private void FixTestOrderContacts()
		{
			var nextNotifcation = DateTime.Now.AddMinutes(30);

			Common.Logger.LogEvent("Started: FixTestOrderContacts");
			int resubmits = 0;
			int updated = 0;
			var filter = new QueryFilterInfo
			{
				NumberPerPage = 300
				,
				PageNumber = 1
				,
				UseFacilityAccess = false
				,
				UseHotDate = false

				,
				ResourceName = "TestOrder"
			};
			filter.Filters.Add(QueryFieldFilterInfo.EqualsValue("NeedsReSynced", false));

			int count = 0;
			// There is no page increment. Every order handled is written back flagged for resync,
			// which drops it out of this filter, so page 1 is queried again until it is empty.
			while (true)
			{
				var results = Common.Core.Query(filter);
				var set = results.Data;
				if (set.Count() == 0)
					break;

				foreach (JObject jo in set)
				{
					TestOrderInfo order = jo.ToObject<TestOrderInfo>();

					var result = FixTestOrder(order);

					if (result == DidWhatEnum.UpdateResubmit)
						resubmits++;
					if (result == DidWhatEnum.UpdatedNoJournal)
						updated++;

					count++;

					// The time check runs once per order, so a progress line can come later than
					// 30 minutes if a single order is slow.
					if (DateTime.Now > nextNotifcation)
					{
						Common.Logger.LogEvent($"Still Working: FixTestOrderContacts\nTotal Scanned: {count}\nUpdated: {updated}\nReProcessed: {resubmits}");

						nextNotifcation = DateTime.Now.AddMinutes(30);
						SaveKeySet();
					}
				}
			}

			// The final save writes the map again even when no progress save happened, for example
			// when the whole run takes under 30 minutes.
			SaveKeySet();

			Common.Logger.LogEvent($"FINISHED: FixTestOrderContacts\nTotal Scanned: {count}\nUpdated: {updated}\nReProcessed: {resubmits}");
        }
		/// <summary>
		/// Returns true only when the facility exists and its status is Active; a missing facility
		/// counts as inactive.
		/// </summary>
		private bool IsFacilityActive(string facilityKey)
		{
			var fac = Common.Core.Get<FacilityInfo>("Facility", facilityKey);
			if (fac == null)
				return false;

			return fac.InternalStatus == CORE.Enums.PortalStatus.Active;
		}
		/// <summary>
		/// Looks up Active Reporting contacts with the order's contact name and facility. The first
		/// result is kept, each further match is mapped to it in keySet and deleted, and the kept
		/// contact is returned. With no match, a new Reporting contact is built from the order's
		/// contact fields under the order's own contact key.
		/// </summary>
		private ContactInfo GetOrAddReportingContactBaseOnOrder(TestOrderInfo to, Dictionary<string, string> keySet)
		{
			//find one order
			//if found use that
			//remove all others

			//otherwise create new one

			List<QueryFieldFilterInfo> list = new List<QueryFieldFilterInfo>();
			var ret = new ContactInfo();
			list.Add(QueryFieldFilterInfo.EqualsValue("FirstName", to.ContactFirstName));
			list.Add(QueryFieldFilterInfo.EqualsValue("LastName", to.ContactLastName));
			list.Add(QueryFieldFilterInfo.EqualsValue("FacilityKey", to.FacilityKey));
			list.Add(QueryFieldFilterInfo.EqualsValue("ContactType", "Reporting"));
			list.Add(QueryFieldFilterInfo.EqualsValue("InternalStatus", PnP.PortalStatus.Active));

			var result = Common.Core.Query("Contact", list);

			if (result != null && result.Data.Count() > 0)
			{
				bool first = false;
				foreach (JObject jo in result.Data)
				{
					var c2 = jo.ToObject<ContactInfo>();
					if (!first)
					{
						ret = c2;
						first = true;
					}
					else
					{
						keySet.Add(c2.Key, ret.Key);
						Common.Core.Delete("Contact", c2.Key);
					}
				}

				return ret;
			}
			else
			{
				var newContact = new ContactInfo();

				// Reusing the order's contact key lets the order keep its key when the upsert
				// stores the new contact under it; FixTestOrder compares keys afterwards to decide
				// whether the order must change.
				newContact.Key = to.ContactKey;
				newContact.FacilityKey = to.FacilityKey;
				newContact.LastName = to.ContactLastName;
				newContact.FirstName = to.ContactFirstName;
				newContact.Address = to.ContactAddress;
				newContact.Address2 = to.ContactAddress2;
				newContact.City = to.ContactCity;
				newContact.Country = to.ContactCountry;
				newContact.Email = to.ContactEmail;
				newContact.Npi = to.ContactNpi;
				newContact.PhoneFax = to.ContactPhoneFax;
				newContact.PhoneMain = to.ContactPhoneMain;
				newContact.State = to.ContactState;
				newContact.ZipCode = to.ContactZipCode;
				newContact.ContactType = "Reporting";

				return Common.Core.Upsert("Contact", newContact, false);
			}
		}
		/// <summary>
		/// Physician twin of GetOrAddReportingContactBaseOnOrder: it matches on the physician name
		/// fields and the Physician type, and builds new contacts from the order's physician fields
		/// under its physician key.
		/// </summary>
		private ContactInfo GetOrAddPhysicianContactBaseOnOrder(TestOrderInfo to, Dictionary<string,string> keySet)
		{
			

			//find one order
			//if found use that
			//remove all others

			//otherwise create new one

			List<QueryFieldFilterInfo> list = new List<QueryFieldFilterInfo>();
			var ret = new ContactInfo();
			list.Add(QueryFieldFilterInfo.EqualsValue("FirstName", to.PhysicianFirstName));
			list.Add(QueryFieldFilterInfo.EqualsValue("LastName", to.PhysicianLastName));
			list.Add(QueryFieldFilterInfo.EqualsValue("FacilityKey", to.FacilityKey));
			list.Add(QueryFieldFilterInfo.EqualsValue("ContactType", "Physician"));
			list.Add(QueryFieldFilterInfo.EqualsValue("InternalStatus", PnP.PortalStatus.Active));

			var result = Common.Core.Query("Contact", list);

			if (result != null && result.Data.Count() > 0)
			{
				bool first = false;
				foreach (JObject jo in result.Data)
				{
					var c2 = jo.ToObject<ContactInfo>();
					if (!first)
					{
						ret = c2;
						first = true;
					}
					else
					{
						keySet.Add(c2.Key, ret.Key);
						Common.Core.Delete("Contact", c2.Key);
					}
				}

				return ret;
			}
			else
			{
				var newContact = new ContactInfo();

				newContact.Key = to.PhysicianKey;
				newContact.FacilityKey = to.FacilityKey;
				newContact.LastName = to.PhysicianLastName;
				newContact.FirstName = to.PhysicianFirstName;
				newContact.Address = to.PhysicianAddress;
				newContact.Address2 = to.PhysicianAddress2;
				newContact.City = to.PhysicianCity;
				newContact.Country = to.PhysicianCountry;
				newContact.Email = to.PhysicianEmail;
				newContact.Npi = to.PhysicianNpi;
				newContact.PhoneFax = to.PhysicianPhoneFax;
				newContact.PhoneMain = to.PhysicianPhoneMain;
				newContact.State = to.PhysicianState;
				newContact.ZipCode = to.PhysicianZipCode;
				
				newContact.ContactType = "Physician";

				return Common.Core.Upsert("Contact", newContact, false);
			}
		}
		/// <summary>
		/// Clears the resync flag on every flagged order. Each write removes the order from the
		/// NeedsReSynced = true filter, so page 1 is queried again until it comes back empty.
		/// </summary>
		private void SetAllResyncToFalse()
		{
			var nextNotifcation = DateTime.Now.AddMinutes(30);

			Common.Logger.LogEvent("Started: SetAllResyncToFalse");
			int updated = 0;
			var filter = new QueryFilterInfo
			{
				NumberPerPage = 300
				,
				PageNumber = 1
				,
				UseFacilityAccess = false
				,
				UseHotDate = false

				,
				ResourceName = "TestOrder"
			};
			filter.Filters.Add(QueryFieldFilterInfo.EqualsValue("NeedsReSynced", true)); 

			while (true)
			{
				var results = Common.Core.Query(filter);
				var set = results.Data;
				if (set.Count() == 0)
					break;

				foreach (JObject jo in set)
				{
					TestOrderInfo order = jo.ToObject<TestOrderInfo>();

					order.NeedsReSynced = false;
					Common.Core.Upsert("TestOrder", order, false);

					updated++;

					// This only logs progress; there is no file state to save.
					if (DateTime.Now > nextNotifcation)
					{
						Common.Logger.LogEvent($"Still Working: SetAllResyncToFalse\nProcessed: {updated}");
						nextNotifcation = DateTime.Now.AddMinutes(30);

					}

				}

			}

			Common.Logger.LogEvent($"Finished: SetAllResyncToFalse");
		}
		/// <summary>
		/// Runs FixTestOrder over the order keys listed in "&lt;ClientId&gt;_Repop.json"; a missing
		/// or unreadable file makes this a no-op.
		/// </summary>
		private void RePop()
		{
			var file = Common.ClientId + "_Repop.json";
			var set = FileStorage.LoadFromFile<List<string>>(file);
			if (set == null)
				return;

			foreach (var key in set)
			{
				var order = Common.Core.Get<TestOrderInfo>("TestOrder", key);

				// The result is discarded, and the key map is not saved here, so mappings added
				// during this job stay in memory only.
				FixTestOrder(order);
			}

			return;
		}
		/// <summary>
		/// Merges Active Reporting contacts that share first name, last name and facility into one
		/// contact and repoints their orders to it. Old-to-new keys are added to the key-set file,
		/// which is saved every 30 minutes and at the end.
		/// </summary>
		private void RemoveDuplicateContacts()
		{
			var nextNotifcation = DateTime.Now.AddMinutes(30);

			Common.Logger.LogEvent("Started: RemoveDuplicateContacts");
			var file = Common.ClientId + "_KeySet.json";
			int processed = 0;
			int removed = 0;
			int updatedOrders = 0;
			List<string> contactsFixed = new List<string>();
			// This is a separate copy of the key-set file, not the KeySet cache, so mappings added
			// here are not seen by KeySet within the same process.
			var keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			var set2 = FileStorage.LoadFromFile<Dictionary<string, string>>(file);
			if (set2 != null)
			{
				foreach (var kvp in set2)
					keys.Add(kvp.Key, kvp.Value);
			}
			var filter = new QueryFilterInfo
			{
				NumberPerPage = 300
				,
				PageNumber = 1
				,
				UseFacilityAccess = false
				,
				UseHotDate = false

				,
				ResourceName = "Contact"
			};
			filter.Filters.Add(QueryFieldFilterInfo.EqualsValue("ContactType", "Reporting"));
			// Each contact handled is either upserted with NeedsReSynced true, deleted, or set to
			// Import status by DraftContactReplace; every outcome drops it out of this filter,
			// which is why page 1 is queried again without advancing.
			filter.Filters.Add(QueryFieldFilterInfo.EqualsValue("NeedsReSynced", false));
			filter.Filters.Add(QueryFieldFilterInfo.EqualsValue("InternalStatus", (int)PnP.PortalStatus.Active));



			while (true)
			{
				var results = Common.Core.Query(filter);
				var set = results.Data;
				if (set.Count() == 0)
					break;

				// The set of name groups already merged is cleared at each new page, so it only
				// skips repeats within one page.
				contactsFixed = new List<string>();
				foreach (JObject jo in set)
				{
					processed++;

					ContactInfo c = jo.ToObject<ContactInfo>();
					var key = c.Key;

					// Group key of lower-cased first name, last name, facility key and type. For
					// example, "Ann", "Lee" and facility "F1" give "ann-lee-f1-reporting".
					string key2 = (c.FirstName + "-" + c.LastName + "-" + c.FacilityKey + "-Reporting").ToLower();

					if (contactsFixed.Contains(key2))
						continue;

					//fix lims thing
					if (key.StartsWith("DRAFT"))
					{
						// A null result means no orders used the draft contact, which has been set
						// to Import status, so there is nothing to merge.
						c = DraftContactReplace(c);
						if (c == null)
							continue;

						key = c.Key;
					}

					//find one order
					//if found use that
					//remove all others
					//update all orders to new contact key

					List<QueryFieldFilterInfo> list = new List<QueryFieldFilterInfo>();

					// This lookup has no status filter, so inactive and non-Active members of the
					// group come back too.
					list.Add(QueryFieldFilterInfo.EqualsValue("FirstName", c.FirstName));
					list.Add(QueryFieldFilterInfo.EqualsValue("LastName", c.LastName));
					list.Add(QueryFieldFilterInfo.EqualsValue("FacilityKey", c.FacilityKey));
					list.Add(QueryFieldFilterInfo.EqualsValue("ContactType", "Reporting"));

					var filter2 = new QueryFilterInfo
					{
						NumberPerPage = 0
						,
						PageNumber = 0
						,
						UseFacilityAccess = false
						,
						UseHotDate = false
						,
						ResourceName = "Contact",
						Filters = list
					};
					var result = Common.Core.Query(filter2);
					bool foundPrimary = false;
					var copy = FileStorage.CloneArrayAs<List<ContactInfo>>(result.Data); //copy results to new list
					// Sorting by key makes the choice of primary the same on every run for the
					// same set of contacts.
					var orderedContacts = copy.OrderBy(x => x.Key);
					// A group of one has nothing to merge; it is only flagged for resync so it
					// leaves the outer filter.
					if (orderedContacts.Count() == 1)
					{
						var c2 = orderedContacts.First();
						//fix lims thing
						if (c2.Key.StartsWith("DRAFT"))
							c2 = DraftContactReplace(c2);

						if (c2 == null)
							continue;

						c2.NeedsReSynced = true;
						Common.Core.Upsert("Contact", c2, false);
					}
					else
					{

						ContactInfo good = new ContactInfo();
						// What the first loop's draft replacements gave back, by draft key: the second loop uses it.
						var replaced = new Dictionary<string, ContactInfo>();
						// Picks the survivor: inactive contacts are skipped, the first usable one
						// is taken as a fallback, and the first one with a LimsId wins. For
						// example, with keys K1 (no LimsId), K2 (LimsId) and K3, K2 is kept, and
						// K1 and K3 are deleted after their orders move to K2.
						foreach (ContactInfo c2 in orderedContacts)
						{
							if (c2.InternalStatus == PnP.PortalStatus.Inactive)
								continue;


							var c3 = c2;

							//fix lims thing
							if (c2.Key.StartsWith("DRAFT"))
								replaced[c2.Key] = c3 = DraftContactReplace(c2);

							if (c3 == null)
								continue;

							if (!foundPrimary)
							{
								good = c3;
								foundPrimary = true;
							}

							if (!string.IsNullOrEmpty(c3.LimsId))
							{
								good = c3;
								break;
							}
						}
						good.NeedsReSynced = true;
						Common.Core.Upsert("Contact", good, false);

						// This second pass does not skip inactive contacts, so every non-survivor
						// in the group, inactive ones included, has its orders moved and is
						// deleted.
						foreach (ContactInfo c2 in orderedContacts)
						{
							var c3 = c2;

							//fix lims thing
							if (c2.Key.StartsWith("DRAFT"))
								c3 = replaced.ContainsKey(c2.Key) ? replaced[c2.Key] : DraftContactReplace(c2);

							if (c3 == null)
								continue;

							if (c3.Key == good.Key)
								continue;

							// An existing mapping for the key is kept rather than overwritten.
							if (!keys.ContainsKey(c3.Key))
								keys.Add(c3.Key, good.Key);

							updatedOrders += ReplaceAllOrdersWithContact(c3.Key, good.Key);

							var skey = (c3.FirstName + "-" + c3.LastName + "-" + c3.FacilityKey + "-Reporting").ToLower();

							if (!contactsFixed.Contains(skey))
								contactsFixed.Add(skey);

							// The contact is deleted only after its orders are moved, so no order
							// is left pointing at a removed key.
							Common.Core.Delete("Contact", c3.Key);

							removed++;
						}
					}

					//done with it, all deleted
					contactsFixed.Add(key2);

					if (DateTime.Now > nextNotifcation)
					{
						Common.Logger.LogEvent($"Still Working: RemoveDuplicateContacts\nRemoved: {removed}\nUpdated Orders: {updatedOrders}");

						nextNotifcation = DateTime.Now.AddMinutes(30);
						FileStorage.DumpToFile(file, keys);

					}
				}

			}

			FileStorage.DumpToFile(file, keys);
			Common.Logger.LogEvent($"FINSHED: RemoveDuplicateContacts\nRemoved: {removed}\nUpdated Orders: {updatedOrders}");

		}
		/// <summary>
		/// Physician twin of RemoveDuplicateContacts, with the same survivor rules and paging;
		/// group keys end in "-physician" and mappings go to the same key-set file.
		/// </summary>
		private void RemoveDuplicatePhysicians()
		{
			var nextNotifcation = DateTime.Now.AddMinutes(30);

			Common.Logger.LogEvent("Started: RemoveDuplicatePhysicians");
			var file = Common.ClientId + "_KeySet.json";
			int processed = 0;
			int removed = 0;
			int updatedOrders = 0;
			List<string> contactsFixed = new List<string>();
			var keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			var set2 = FileStorage.LoadFromFile<Dictionary<string, string>>(file);
			if (set2 != null)
			{
				foreach (var kvp in set2)
					keys.Add(kvp.Key, kvp.Value);
			}
			var filter = new QueryFilterInfo
			{
				NumberPerPage = 300
				,
				PageNumber = 1
				,
				UseFacilityAccess = false
				,
				UseHotDate = false

				,
				ResourceName = "Contact"
			};
			filter.Filters.Add(QueryFieldFilterInfo.EqualsValue("ContactType", "Physician"));
			filter.Filters.Add(QueryFieldFilterInfo.EqualsValue("NeedsReSynced", false));
			filter.Filters.Add(QueryFieldFilterInfo.EqualsValue("InternalStatus", (int)PnP.PortalStatus.Active));



			while (true)
			{
				var results = Common.Core.Query(filter);
				var set = results.Data;
				if (set.Count() == 0)
					break;

				contactsFixed = new List<string>();
				foreach (JObject jo in set)
				{
					processed++;
					ContactInfo c = jo.ToObject<ContactInfo>();

					var key = c.Key;
					var key2 = (c.FirstName + "-" + c.LastName + "-" + c.FacilityKey + "-Physician").ToLower();


					if (contactsFixed.Contains(key2))
						continue;

					//fix lims thing
					if (key.StartsWith("DRAFT"))
					{
						c = DraftContactReplace(c);
						if (c == null)
							continue;

						key = c.Key;
					}


					//find one order
					//if found use that
					//remove all others
					//update all orders to new contact key

					List<QueryFieldFilterInfo> list = new List<QueryFieldFilterInfo>();

					list.Add(QueryFieldFilterInfo.EqualsValue("FirstName", c.FirstName));
					list.Add(QueryFieldFilterInfo.EqualsValue("LastName", c.LastName));
					list.Add(QueryFieldFilterInfo.EqualsValue("FacilityKey", c.FacilityKey));
					list.Add(QueryFieldFilterInfo.EqualsValue("ContactType", "Physician"));

					var filter2 = new QueryFilterInfo
					{
						NumberPerPage = 0
						,
						PageNumber = 0
						,
						UseFacilityAccess = false
						,
						UseHotDate = false
						,
						ResourceName = "Contact",
						Filters = list
					};
					var result = Common.Core.Query(filter2);
					bool foundPrimary = false;
					var copy = FileStorage.CloneArrayAs<List<ContactInfo>>(result.Data); //copy results to new list
					var orderedContacts = copy.OrderBy(x => x.Key);
					if (orderedContacts.Count() == 1)
					{
						var c2 = orderedContacts.First();
						//fix lims thing
						if (c2.Key.StartsWith("DRAFT"))
							c2 = DraftContactReplace(c2);

						if (c2 == null)
							continue;

						c2.NeedsReSynced = true;
						Common.Core.Upsert("Contact", c2, false);
					}
					else
					{
						ContactInfo good = new ContactInfo();
						// What the first loop's draft replacements gave back, by draft key: the second loop uses it.
						var replaced = new Dictionary<string, ContactInfo>();
						foreach (ContactInfo c2 in orderedContacts)
						{
							if (c2.InternalStatus == PnP.PortalStatus.Inactive)
								continue;


							var c3 = c2;

							//fix lims thing
							if (c2.Key.StartsWith("DRAFT"))
								replaced[c2.Key] = c3 = DraftContactReplace(c2);

							if (c3 == null)
								continue;

							if (!foundPrimary)
							{
								good = c3;
								foundPrimary = true;
							}
							if (!string.IsNullOrEmpty(c3.LimsId))
							{
								good = c3;
								break;
							}
						}
						good.NeedsReSynced = true;
						Common.Core.Upsert("Contact", good, false);

						foreach (ContactInfo c2 in orderedContacts)
						{

							var c3 = c2;

							//fix lims thing
							if (c2.Key.StartsWith("DRAFT"))
								c3 = replaced.ContainsKey(c2.Key) ? replaced[c2.Key] : DraftContactReplace(c2);

							if (c3 == null)
								continue;

							if (c3.Key == good.Key)
								continue;

							if (!keys.ContainsKey(c3.Key))
								keys.Add(c3.Key, good.Key);

							updatedOrders += ReplaceAllOrdersWithContact(c3.Key, good.Key);

							var skey = (c3.FirstName + "-" + c3.LastName + "-" + c3.FacilityKey + "-Physician").ToLower();

							if (!contactsFixed.Contains(skey))
								contactsFixed.Add(skey);

							Common.Core.Delete("Contact", c3.Key);

							removed++;
						}
					}
					//done with it, all deleted
					contactsFixed.Add(key2);

					if (DateTime.Now > nextNotifcation)
					{
						Common.Logger.LogEvent($"Still Working: RemoveDuplicatePhysicians\nRemoved: {removed}\nUpdated Orders: {updatedOrders}");

						nextNotifcation = DateTime.Now.AddMinutes(30);
						FileStorage.DumpToFile(file, keys);

					}
				}

			}

			FileStorage.DumpToFile(file, keys);
			Common.Logger.LogEvent($"FINSHED: RemoveDuplicatePhysicians\nRemoved: {removed}\nUpdated Orders: {updatedOrders}");
		}
		/// <summary>
		/// Moves every order whose contact key and then whose physician key equals sourceKey to
		/// destinationKey, flags each one for resync, and returns the number of orders written.
		/// </summary>
		private int ReplaceAllOrdersWithContact(string sourceKey, string destinationKey)
		{
			var filter = new QueryFilterInfo
			{
				NumberPerPage = 300
				,
				PageNumber = 1
				,
				UseFacilityAccess = false
				,
				UseHotDate = false

				,
				ResourceName = "TestOrder"
			};
			filter.Filters.Add(QueryFieldFilterInfo.EqualsValue("ContactKey", sourceKey));

			int processed = 0;
			// Page 1 is re-queried because each rewritten order no longer matches sourceKey; this
			// relies on the two keys being different.
			while (true)
			{
				var results = Common.Core.Query(filter);
				var set = results.Data;
				if (set.Count() == 0)
					break;

				foreach (JObject jo in set)
				{
					TestOrderInfo order = jo.ToObject<TestOrderInfo>();


					order.ContactKey = destinationKey;
					order.NeedsReSynced = true;
					Common.Core.Upsert("TestOrder", order, false);

					processed++;
				}

			}

			// The same filter object is reused with only the physician-key condition, so the
			// second pass does not look at contact keys.
			filter.Filters.Clear();
			filter.Filters.Add(QueryFieldFilterInfo.EqualsValue("PhysicianKey", sourceKey));
			while (true)
			{
				var results = Common.Core.Query(filter);
				var set = results.Data;
				if (set.Count() == 0)
					break;

				foreach (JObject jo in set)
				{
					TestOrderInfo order = jo.ToObject<TestOrderInfo>();


					order.PhysicianKey = destinationKey;
					order.NeedsReSynced = true;
					Common.Core.Upsert("TestOrder", order, false);

					processed++;
				}

			}

			return processed;
		}
		/// <summary>
		/// Re-creates a DRAFT-keyed contact as a new record. If any order used the old key, the
		/// orders move to the new record, the old one is deleted and the copy is returned.
		/// Otherwise the copy is deleted, the original is set to Import status and kept, and null
		/// is returned.
		/// </summary>
		private ContactInfo DraftContactReplace(ContactInfo bad)
		{
			var original = bad.Key;

			var copy = FileStorage.CloneAs<ContactInfo>(bad);
			// Clearing Key and Id makes the upsert store a new record, whose assigned key is then
			// read back from the returned copy.
			copy.Key = "";
			copy.Id = Guid.Empty;

			copy = Common.Core.Upsert("Contact", copy, false);

			var newKey = copy.Key;

			var processed = ReplaceAllOrdersWithContact(original, newKey);

			if (processed > 0)
			{
				Common.Core.Delete("Contact", original);
				return copy;
			}
			else
			{
				Common.Core.Delete("Contact", newKey);
				// Import status takes the contact out of the Active filters of the
				// duplicate-removal jobs, so it is not picked up again.
				bad.InternalStatus = PnP.PortalStatus.Import;

				Common.Core.Upsert("Contact", bad, false);

				return null;
			}


		}
		#endregion

		#region patient 
		/// <summary>
		/// Returns the stored patient when one exists; otherwise it builds one from the patient
		/// fields copied onto the order, under the order's patient key, and returns the record the
		/// upsert gives back.
		/// </summary>
		private PatientInfo GetPatientsBack(TestOrderInfo to)
		{
			var key = to.PatientKey;
			var patient = Common.Core.Get<PatientInfo>("Patient", key);

			if (patient != null)
				return patient;

			patient = new PatientInfo();
			patient.Key = to.PatientKey;
			patient.LimsKey = to.PatientLimsKey;
			patient.Mrn = to.PatientMrn;
			patient.LastName = to.PatientLastName;
			patient.MiddleName = to.PatientMiddleName;
			patient.FirstName = to.PatientFirstName;
			patient.SocialSecurityNumber = to.PatientSocialSecurityNumber;
			patient.Address = to.PatientAddress;
			patient.Address2 = to.PatientAddressLine2;
			patient.State = to.PatientState;
			patient.ZipCode = to.PatientZipCode;
			patient.County = to.PatientCounty;
			patient.Country = to.PatientCountry;
			patient.DateOfBirth = to.PatientDateOfBirth;
			patient.Gender = to.PatientGender;
			patient.GenderOther = to.PatientGenderOther;
			patient.Race = to.PatientRace;
			patient.RaceOther = to.PatientRaceOther;
			patient.Races = to.PatientRaces;
			patient.PhoneMain = to.PatientPhoneMain;
			patient.Occupation = to.PatientOccupation;
			patient.EstimatedDueDate = to.PatientEstimatedDueDate;
			patient.PhoneWork = to.PatientPhoneWork;
			patient.PhoneSecondary = to.PatientPhoneSecondary;
			patient.PhoneFax = to.PatientPhoneFax;
			patient.MedicaidNumber = to.PatientMedicaidNumber;
			patient.MaritalStatus = to.PatientMaritalStatus;
			patient.MaritalStatusOther = to.PatientMaritalStatusOther;
			patient.Ethnicity = to.PatientEthnicity;
			patient.EstimatedDueDate = to.PatientEstimatedDueDate;
			patient.Email = to.PatientEmail;

			patient = Common.Core.Upsert("Patient", patient, false);

			return patient;
		}
		#endregion

		#region NeedsReSync
		/// <summary>
		/// Flags every order for resync. The orders still match the "Key is not null" filter after
		/// the write, so the page number advances each time.
		/// </summary>
		private void Resync()
		{
			var filter = new QueryFilterInfo
			{
				NumberPerPage = 300
				,
				PageNumber = 1
				,
				UseFacilityAccess = false
				,
				UseHotDate = false

				,
				ResourceName = "TestOrder"
			};
			filter.Filters.Add(QueryFieldFilterInfo.IsNotNull("Key")); //get all

			while (true)
			{
				var results = Common.Core.Query(filter);
				var set = results.Data;
				if (set.Count() == 0)
					break;

				foreach (JObject jo in set)
				{
					TestOrderInfo o = jo.ToObject<TestOrderInfo>();

					o.NeedsReSynced = true;
					Common.Core.Upsert("TestOrder", o, false);
				}
				//page up
				filter.PageNumber++;
			}
		}
		#endregion

		/// <summary>
		/// Deletes facilities from key FIDAR200001733 onward that are neither in AR nor Active. The
		/// deleted records are dumped to a file after the loop, for reference.
		/// </summary>
		private void Repair()
		{
			var filter = new QueryFilterInfo
			{
				NumberPerPage = 300
				,
				PageNumber = 1
				,
				UseFacilityAccess = false
				,
				UseHotDate = false

				,
				ResourceName = "Facility"
			};
			filter.Filters.Add(QueryFieldFilterInfo.GreaterThanOrEqualsValue("Key", "FIDAR200001733"));

			List<FacilityInfo> removed = new List<FacilityInfo>();
			int count = 0;
			while (true)
			{
				// The count is reset for each query, so it reflects only the deletions made from
				// the current page.
				count = 0;
				var results = Common.Core.Query(filter);
				var set = results.Data;
				if (set.Count() == 0)
					break;

				foreach (JObject jo in set)
				{
					FacilityInfo fac = jo.ToObject<FacilityInfo>();
					var key = fac.Key;

					// A facility in state "AR" is kept whatever its status; otherwise only Active
					// facilities are kept.
					if (fac.State == "AR")
						continue;


					if (fac.InternalStatus == CORE.Enums.PortalStatus.Active)
						continue;

					removed.Add(fac);


					Common.Core.Delete("Facility", key);
					count++;
				}

				// The facilities kept stay in the filter, so the page is only left once it deleted
				// nothing.
				if (count == 0)
					filter.PageNumber++;
			}

			// The removed facilities are written to this fixed local path once, after the loop has
			// finished.
			FileStorage.DumpToFile("c:\\Temp\\Region.BadFaclity.Deleted.20200826.json", removed);
		}
		/// <summary>
		/// Returns the first contact with the same first name, last name, facility and contact type
		/// that has a LimsId, or the default value when the query finds none.
		/// </summary>
		private ContactInfo GetReplacmentContactFor(ContactInfo badContact)
		{
			List<QueryFieldFilterInfo> list = new List<QueryFieldFilterInfo>();
			list.Add(QueryFieldFilterInfo.EqualsValue("FirstName", badContact.FirstName));
			list.Add(QueryFieldFilterInfo.EqualsValue("LastName", badContact.LastName));
			list.Add(QueryFieldFilterInfo.EqualsValue("FacilityKey", badContact.FacilityKey));
			list.Add(QueryFieldFilterInfo.EqualsValue("ContactType", badContact.ContactType));
			list.Add(QueryFieldFilterInfo.IsNotNull("LimsId"));

			return Common.Core.FirstOrDefault<ContactInfo>("Contact", list);
		}
	}
}
