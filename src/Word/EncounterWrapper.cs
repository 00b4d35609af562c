/*
 * Reads values out of an HL7 Encounter, returning null or empty text where parts are missing
 * instead of failing. The patient is fetched from PatientManagerService by the extension of the
 * subject patient's first id. The date is the start of the effective time. The consultant's names
 * come from the first attender whose status code is ACTIVE.
 */
using System;
using MinoTia.HL7.ITS.ADT;
using MinoTia.Library.EISClient.Services;
using MinoTia.Library.EISClient.Entities;
using System.Diagnostics;

namespace MinoTia.DocumentManagement.Word
{
    internal class EncounterWrapper
    {
        private Encounter _encounter = null;
        public EncounterWrapper(Encounter encounter)
        {
            _encounter = encounter;
        }
        public PatientWrapper Patient
        {
            get
            {
                try
                {
                    // The Item check only gates the call; the lookup key is id[0].extension, so a
                    // patient with no ids throws and is caught below.
                    if (_encounter.subject != null && _encounter.subject.patient != null && _encounter.subject.patient.Item != null)
                    {
                        Patient patient = _encounter.subject.patient;
                        // Each read of Patient makes a new service and a new lookup, and nothing
                        // is cached.
                        PatientManagerService service = new PatientManagerService();
                        return service.GetPatient(patient.id[0].extension);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including one from the service, is written to the trace and
                    // turns into a null patient.
                    Trace.WriteLine(ex.Message);
                }
                return null;
            }
        }

        public DateTime? EncounterDate
        {
            get
            {
                if (_encounter == null || _encounter.effectiveTime == null)
                    return null;
                else
                    return _encounter.effectiveTime.DateStart;
            }
        }

        public string ConsultantName{
            get
            {
                Attender attender = GetActiveAttender();
                if (attender == null)
                    return "";

                if (attender.assignedPerson == null || attender.assignedPerson.Item == null || attender.assignedPerson.Item.name == null || attender.assignedPerson.Item.name.Count == 0)
                    return "";
                
                // Only the first name entry is used; ConsultantSurname below applies the same
                // checks and reads familyName instead.
                return attender.assignedPerson.Item.name[0].givenName;
            }
        }
        public string ConsultantSurname{
            get
            {
                Attender attender = GetActiveAttender();
                if (attender == null)
                    return "";

                if (attender.assignedPerson == null || attender.assignedPerson.Item == null || attender.assignedPerson.Item.name == null || attender.assignedPerson.Item.name.Count == 0)
                    return "";
                
                return attender.assignedPerson.Item.name[0].familyName;
            }
        }
        private Attender GetActiveAttender()
        {
            if (_encounter.attender == null || _encounter.attender.Count == 0) return null;
            Attender activeAttender = null;
            foreach (Attender attender in _encounter.attender)
            {
                // ToUpper makes the comparison ignore case, so active or Active also match. The
                // first matching attender wins and later ones are ignored, and with no match the
                // names read as empty.
                if (attender.statusCode != null && attender.statusCode.code != null && attender.statusCode.code.ToUpper() == "ACTIVE")
                {
                    activeAttender = attender;
                    break;
                }
            }
            return activeAttender;
        }
    }
}
