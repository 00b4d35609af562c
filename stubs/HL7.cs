// Stand-in for the host's HL7 data classes: the parts of an encounter and of a coded value that
// the plug-ins read, as plain classes that XmlSerializer reads from a hand-written context file.
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml.Serialization;
using MinoTia.Library.EISClient.Entities;

namespace MinoTia.HL7.ITS
{
    public class CV
    {
        [XmlAttribute] public string code;
        [XmlAttribute] public string codeSystem;
        [XmlAttribute] public string codeSystemName;
        [XmlAttribute] public string codeSystemVersion;
        [XmlAttribute] public string displayName;
        [XmlAttribute] public string originalText;

        public CV()
        {
        }

        public CV(string code, string codeSystem, string codeSystemName, string codeSystemVersion, string displayName, string originalText)
        {
            this.code = code;
            this.codeSystem = codeSystem;
            this.codeSystemName = codeSystemName;
            this.codeSystemVersion = codeSystemVersion;
            this.displayName = displayName;
            this.originalText = originalText;
        }
    }

    public class II
    {
        [XmlAttribute] public string root;
        [XmlAttribute] public string extension;
    }
}

namespace MinoTia.HL7.ITS.ADT
{
    using MinoTia.HL7.ITS;

    public class Encounter
    {
        [XmlElement] public List<II> id = new List<II>();
        public CV code;
        [XmlElement] public List<Reference> reference = new List<Reference>();
        public EffectiveTime effectiveTime;
        public Subject subject;
        [XmlElement] public List<Attender> attender = new List<Attender>();
    }

    public class Reference
    {
        public Contract contract;
    }

    public class Contract
    {
        public Name name;
    }

    public class Name
    {
        [XmlText] public string text;
    }

    public class EffectiveTime
    {
        public DateTime? DateStart;
    }

    public class Subject
    {
        public Patient patient;
    }

    public class Patient
    {
        public Entity Item;
        [XmlElement] public List<II> id = new List<II>();
    }

    public class Attender
    {
        public CV statusCode;
        public AssignedPerson assignedPerson;
    }

    public class AssignedPerson
    {
        public Person Item;
    }

    public class Person
    {
        [XmlElement] public List<PersonName> name = new List<PersonName>();
    }

    public class PersonName
    {
        [XmlAttribute] public string givenName;
        [XmlAttribute] public string familyName;
    }
}

namespace MinoTia.DocumentManagement.Common.CDA_Reports
{
    public class CdaDs : DataSet
    {
    }
}
