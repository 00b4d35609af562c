// Stand-in for the host's EIS client: the entity that stands for a patient, doctor or
// organization, the wrappers that read it, and the patient service, which has no server here.
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MinoTia.Library.EISClient.Entities
{
    /// <summary>
    /// Holds a person or organization record as settable properties; XmlSerializer writes its
    /// addresses and telecoms as repeated Address and Telecom elements, each with Use as an
    /// attribute. The wrappers only read a record they are given: a patient, doctor or company
    /// wrapper returns the first address whose Use exactly equals H, WP or PUB. The patient lookup
    /// throws on every call.
    /// </summary>
    public class Entity
    {
        /// <summary>
        /// HL7-RIM-V3-Person, HL7-RIM-V3-Organization or HL7-RIM-V3-Place.
        /// </summary>
        public string EntityTypeIdentifier { get; set; }
        public string Prefix { get; set; }
        public string GivenName { get; set; }
        public string MiddleName { get; set; }
        public string FamilyName { get; set; }
        public string Name { get; set; }
        public string Gender { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public string Discipline { get; set; }
        public string RegistrationNo { get; set; }
        public string NationalIdentificationNumber { get; set; }
        [XmlElement("Address")] public List<Address> Addresses { get; set; } = new List<Address>();
        [XmlElement("Telecom")] public List<Telecom> Telecoms { get; set; } = new List<Telecom>();
    }

    /// <summary>
    /// Use is the HL7 address use: H for home, WP for work place, PUB for public.
    /// </summary>
    public class Address
    {
        [XmlAttribute] public string Use { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string County { get; set; }
        public string PostalCode { get; set; }
    }

    public class Telecom
    {
        [XmlAttribute] public string Use { get; set; }
        public string Phone { get; set; }
        public string Mobile { get; set; }
        public string EMail { get; set; }
        public string Fax { get; set; }
    }

    /// <summary>
    /// Reads an entity's names and numbers; an address or telecom of a use the entity lacks is null.
    /// </summary>
    public class EntityWrapper
    {
        protected readonly Entity _entity;

        public EntityWrapper(Entity entity)
        {
            _entity = entity;
        }

        public string Prefix { get { return _entity.Prefix; } }
        public string GivenName { get { return _entity.GivenName; } }
        public string FamilyName { get { return _entity.FamilyName; } }
        public string RegistrationNo { get { return _entity.RegistrationNo; } }
        public string NationalIdentificationNumber { get { return _entity.NationalIdentificationNumber; } }

        protected Address GetAddress(string use)
        {
            return _entity.Addresses.Find(a => a.Use == use);
        }
    }

    public class PatientWrapper : EntityWrapper
    {
        public PatientWrapper(Entity entity) : base(entity) { }
        public string MiddleName { get { return _entity.MiddleName; } }
        public string Gender { get { return _entity.Gender; } }
        public DateTime? DateOfBirth { get { return _entity.DateOfBirth; } }
        public Address HomeAddress { get { return GetAddress("H"); } }
        public Telecom HomeTelecom { get { return _entity.Telecoms.Find(t => t.Use == "H"); } }
    }

    public class DoctorWrapper : EntityWrapper
    {
        public DoctorWrapper(Entity entity) : base(entity) { }
        public string Discipline { get { return _entity.Discipline; } }
        public Address WorkPlaceAddress { get { return GetAddress("WP"); } }
    }

    public class CompanyWrapper : EntityWrapper
    {
        public CompanyWrapper(Entity entity) : base(entity) { }
        public string Name { get { return _entity.Name; } }
        public Address PublicAddress { get { return GetAddress("PUB"); } }
    }
}

namespace MinoTia.Library.EISClient.Services
{
    using MinoTia.Library.EISClient.Entities;

    public class PatientManagerService
    {
        public PatientWrapper GetPatient(string id)
        {
            throw new InvalidOperationException("There is no EIS server here to look up patient " + id + ".");
        }
    }
}
