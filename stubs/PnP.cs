// Stand-in for the portal's record types (PnP), which can't be had here: only the members the
// plug-in reads and writes.
using System;
using System.Collections.Generic;

namespace PnP
{
	public enum PortalStatus
	{
		Active
		,
		Inactive
		,
		Import
	}

	public enum TestOrderStatus
	{
		New
		,
		Duplicate
		,
		Processed
	}

	public class ContactInfo
	{
		public Guid Id { get; set; }
		public string Key { get; set; }
		public string LimsId { get; set; }
		public string ContactType { get; set; }
		public PortalStatus InternalStatus { get; set; }
		public bool NeedsReSynced { get; set; }
		public string FacilityKey { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public string Address { get; set; }
		public string Address2 { get; set; }
		public string City { get; set; }
		public string State { get; set; }
		public string ZipCode { get; set; }
		public string Country { get; set; }
		public string Email { get; set; }
		public string Npi { get; set; }
		public string PhoneMain { get; set; }
		public string PhoneFax { get; set; }

		/// <summary>
		/// Each client's key for this contact, by client id.
		/// </summary>
		public Dictionary<string, string> ClientKeys { get; set; } = new Dictionary<string, string>();

		public string GetClientKey(string clientId)
		{
			return ClientKeys.TryGetValue(clientId, out var key) ? key : null;
		}

		public void UpsertClientKey(string clientId, string key)
		{
			ClientKeys[clientId] = key;
		}
	}

	public class PatientInfo
	{
		public string Key { get; set; }
		public string LimsKey { get; set; }
		public string Mrn { get; set; }
		public string FirstName { get; set; }
		public string MiddleName { get; set; }
		public string LastName { get; set; }
		public string SocialSecurityNumber { get; set; }
		public DateTime? DateOfBirth { get; set; }
		public string Gender { get; set; }
		public string GenderOther { get; set; }
		public string Race { get; set; }
		public string RaceOther { get; set; }
		public List<string> Races { get; set; }
		public string Ethnicity { get; set; }
		public string MaritalStatus { get; set; }
		public string MaritalStatusOther { get; set; }
		public string Occupation { get; set; }
		public DateTime? EstimatedDueDate { get; set; }
		public string MedicaidNumber { get; set; }
		public string Address { get; set; }
		public string Address2 { get; set; }
		public string State { get; set; }
		public string ZipCode { get; set; }
		public string County { get; set; }
		public string Country { get; set; }
		public string Email { get; set; }
		public string PhoneMain { get; set; }
		public string PhoneWork { get; set; }
		public string PhoneSecondary { get; set; }
		public string PhoneFax { get; set; }
	}

	public class TestOrderInfo
	{
		public string Key { get; set; }
		public TestOrderStatus Status { get; set; }
		public bool NeedsReSynced { get; set; }
		public string FacilityKey { get; set; }

		public string ContactKey { get; set; }
		public string ContactFirstName { get; set; }
		public string ContactLastName { get; set; }
		public string ContactAddress { get; set; }
		public string ContactAddress2 { get; set; }
		public string ContactCity { get; set; }
		public string ContactState { get; set; }
		public string ContactZipCode { get; set; }
		public string ContactCountry { get; set; }
		public string ContactEmail { get; set; }
		public string ContactNpi { get; set; }
		public string ContactPhoneMain { get; set; }
		public string ContactPhoneFax { get; set; }

		public string PhysicianKey { get; set; }
		public string PhysicianFirstName { get; set; }
		public string PhysicianLastName { get; set; }
		public string PhysicianAddress { get; set; }
		public string PhysicianAddress2 { get; set; }
		public string PhysicianCity { get; set; }
		public string PhysicianState { get; set; }
		public string PhysicianZipCode { get; set; }
		public string PhysicianCountry { get; set; }
		public string PhysicianEmail { get; set; }
		public string PhysicianNpi { get; set; }
		public string PhysicianPhoneMain { get; set; }
		public string PhysicianPhoneFax { get; set; }

		public string PatientKey { get; set; }
		public string PatientLimsKey { get; set; }
		public string PatientMrn { get; set; }
		public string PatientFirstName { get; set; }
		public string PatientMiddleName { get; set; }
		public string PatientLastName { get; set; }
		public string PatientSocialSecurityNumber { get; set; }
		public DateTime? PatientDateOfBirth { get; set; }
		public string PatientGender { get; set; }
		public string PatientGenderOther { get; set; }
		public string PatientRace { get; set; }
		public string PatientRaceOther { get; set; }
		public List<string> PatientRaces { get; set; }
		public string PatientEthnicity { get; set; }
		public string PatientMaritalStatus { get; set; }
		public string PatientMaritalStatusOther { get; set; }
		public string PatientOccupation { get; set; }
		public DateTime? PatientEstimatedDueDate { get; set; }
		public string PatientMedicaidNumber { get; set; }
		public string PatientAddress { get; set; }
		public string PatientAddressLine2 { get; set; }
		public string PatientState { get; set; }
		public string PatientZipCode { get; set; }
		public string PatientCounty { get; set; }
		public string PatientCountry { get; set; }
		public string PatientEmail { get; set; }
		public string PatientPhoneMain { get; set; }
		public string PatientPhoneWork { get; set; }
		public string PatientPhoneSecondary { get; set; }
		public string PatientPhoneFax { get; set; }
	}
}
