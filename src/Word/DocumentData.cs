/*
 * Collects the values for one document as text in a NameValueCollection keyed by resource strings,
 * and carries a CdaDs object alongside. The constructor adds every key with an empty value, so a
 * key that no setter reaches still reads as empty. Each Set method then overwrites its own keys
 * through the indexer, copying from patient, doctor, company and encounter objects or from plain
 * values, so the setters can run in any order and calling one again replaces its values. The
 * wrapper setters turn any failure into a new Exception naming the wrapper, with the original as
 * inner exception, and keys written before the failure keep their new values.
 */
using System;
using System.Collections.Specialized;
using System.Xml.Serialization;
using MinoTia.DocumentManagement.Common.CDA_Reports;
using MinoTia.DocumentManagement.Word.Properties;
using MinoTia.HL7.ITS.ADT;
using MinoTia.Library.EISClient.Entities;


namespace MinoTia.DocumentManagement.Word
{
    public class DocumentData
    {
        private NameValueCollection _data = new NameValueCollection();
        /// <summary>
        /// Starts as a new CdaDs; nothing in this class fills it, and CdaData may replace it.
        /// </summary>
        private CdaDs _cdaData = new CdaDs();


        public DocumentData()
        {
            InitializeSchema();
        }

        /// <summary>
        /// Hands out the live collection, so callers read and change the same values the setters
        /// write.
        /// </summary>
        public NameValueCollection Data
        {
            get { return _data; }
        }
        
        public CdaDs CdaData
        {
            get { return _cdaData; }
            set{ _cdaData = value; }
        }
    
        public void SetPatient(PatientWrapper patient)
        {
            // A null patient, HomeAddress or HomeTelecom throws inside this block and is rethrown
            // with the PatientWrapper prefix; only the keys before that point are set.
            try
            {
                _data[Resources.PatientTitle] = patient.Prefix;
                _data[Resources.PatientName] = patient.GivenName;
                _data[Resources.PatientInitials] = patient.MiddleName;
                _data[Resources.PatientSurname] = patient.FamilyName;
                _data[Resources.PatientGender] = patient.Gender;
                var dob = patient.DateOfBirth;
                // The {0:d} format uses the current culture's short date pattern, so the text
                // depends on the thread's culture, and a missing date gives an empty string.
                _data[Resources.PatientDateOfBirth] = dob.HasValue ? String.Format("{0:d}", dob.Value) : "";
                // Age is computed from the same nullable date, so a missing date also gives an
                // empty age.
                _data[Resources.PatientAge] = GetAge(dob);

                _data[Resources.PatientAddress1] = patient.HomeAddress.Address1;
                _data[Resources.PatientAddress2] = patient.HomeAddress.Address2;
                _data[Resources.PatientCity] = patient.HomeAddress.City;
                _data[Resources.PatientCounty] = patient.HomeAddress.County;
                _data[Resources.PatientPostalCode] = patient.HomeAddress.PostalCode;

                _data[Resources.PatientPhone] = patient.HomeTelecom.Phone;
                _data[Resources.PatientMobile] = patient.HomeTelecom.Mobile;
                _data[Resources.PatientEMail] = patient.HomeTelecom.EMail;
                _data[Resources.PatientFax] = patient.HomeTelecom.Fax;

                _data[Resources.NationalIdentificationNumber] = patient.NationalIdentificationNumber;
            }
            catch(Exception ex)
            {
                throw new Exception("PatientWrapper error: " + ex.Message, ex);
            }

        }

        public void SetAttender(DoctorWrapper doctor)
        {
            // A null doctor or WorkPlaceAddress throws here and surfaces as a DoctorWrapper error.
            try
            {
            _data[Resources.DoctorAddress1] = doctor.WorkPlaceAddress.Address1;
            _data[Resources.DoctorAddress2] = doctor.WorkPlaceAddress.Address2;
            _data[Resources.DoctorCity] = doctor.WorkPlaceAddress.City;
            _data[Resources.DoctorCounty] = doctor.WorkPlaceAddress.County;           
            _data[Resources.DoctorDiscipline] = doctor.Discipline;
            _data[Resources.DoctorName] = doctor.GivenName;
            // The workplace postal code goes under the DoctorPostalAddress key.
            _data[Resources.DoctorPostalAddress] = doctor.WorkPlaceAddress.PostalCode;
            _data[Resources.DoctorSurname] = doctor.FamilyName;
            _data[Resources.DoctorTitle] = doctor.Prefix;
            _data[Resources.DoctorRegistrationNo] = doctor.RegistrationNo;
            _data[Resources.DoctorNationalIdentificationNumber] = doctor.NationalIdentificationNumber;
            
            }
            catch (Exception ex)
            {
                throw new Exception("DoctorWrapper error: " + ex.Message, ex);
            }
        }

        public void SetDepartment(CompanyWrapper department)
        {
            // SetDepartment and SetHealthcareFacility read the same CompanyWrapper members but
            // write to separate keys, so one company may fill both sets.
            try
            {
                _data[Resources.DepartmentAddress1] = department.PublicAddress.Address1;
                _data[Resources.DepartmentAddress2] = department.PublicAddress.Address2;
                _data[Resources.DepartmentCity] = department.PublicAddress.City;
                _data[Resources.DepartmentCounty] = department.PublicAddress.County;
                _data[Resources.DepartmentPostalCode] = department.PublicAddress.PostalCode;
                _data[Resources.DepartmentName] = department.Name;
                _data[Resources.DepartmentRegistrationNo] = department.RegistrationNo;
            }
            catch (Exception ex)
            {
                throw new Exception("CompanyWrapper error: " + ex.Message, ex);
            }
        }

        public void SetHealthcareFacility(CompanyWrapper healthcareFacility)
        {
            try
            {
                _data[Resources.HealthcareFacilityAddress1] = healthcareFacility.PublicAddress.Address1;
                _data[Resources.HealthcareFacilityAddress2] = healthcareFacility.PublicAddress.Address2;
                _data[Resources.HealthcareFacilityCity] = healthcareFacility.PublicAddress.City;
                _data[Resources.HealthcareFacilityCounty] = healthcareFacility.PublicAddress.County;
                _data[Resources.HealthcareFacilityPostalCode] = healthcareFacility.PublicAddress.PostalCode;
                _data[Resources.HealthcareFacilityName] = healthcareFacility.Name;
                _data[Resources.HealthcareFacilityRegistrationNo] = healthcareFacility.RegistrationNo;
            }
            catch (Exception ex)
            {
                throw new Exception("CompanyWrapper error: " + ex.Message, ex);
            }
        }

        private string GetAge(DateTime? dob)
        {
            if (!dob.HasValue) return "";
            // The difference of the years, less one before this year's birthday, gives the whole
            // years lived; for example, born on 10 March 2000, on 9 March 2024 this gives 23 and
            // on 10 March 24.
            int years = DateTime.Today.Year - dob.Value.Year;
            // A birth date of 29 February is reached on 1 March in other years: on 28 February
            // 2023, today minus 23 years is 28 February 2000, which is earlier than the birth
            // date, so the age stays 22.
            if (dob.Value.Date > DateTime.Today.AddYears(-years)) years--;
            // The #0 format writes at least one digit, so zero shows as 0, and a future birth date
            // gives a negative number.
            return years.ToString("#0");
        }

        internal void SetEncounter(EncounterWrapper encounter)
        {
            // Takes the wrapper's start of the effective time; a missing date sets the key to
            // empty rather than leaving it unchanged.
            _data[Resources.EncounterDate] = encounter.EncounterDate.HasValue ? string.Format("{0:d}", encounter.EncounterDate.Value) : "";
        }

        public void SetEncounterCode(Encounter encounter)
        {

            // Takes the first id whose root is IDM and whose extension is not empty. An IDM id
            // with an empty extension is skipped, so a later one can supply the code. With no
            // match the key keeps its current value, which is empty unless set before.
            for (int i = 0; i < encounter.id.Count; i++)
            {                
                if (encounter.id[i].root == Constants.EncounterCodeRoot)
                {
                    if (string.IsNullOrEmpty(encounter.id[i].extension))//proveravamo da li je IDM podatak iz XML-a prazan
                        continue;
                    else
                    {
                        _data[Resources.EncounterCode] = encounter.id[i].extension;
                        
                        //nađeno je, izlazimo
                        break;                                      
                    }
                }
            }
            //nije nađeno, ništa ne radimo
        }

        public void SetEncounterRegNo(Encounter encounter)
        {

            for (int i = 0; i < encounter.id.Count; i++)
            {
                // The wanted root depends on the encounter class: AMB encounters look for the
                // RegNo root and IMP encounters look for IMP_FO. Any other class code never
                // matches, and the registry number is left as it was. For example, an IMP
                // encounter with ids RegNo/5 and IMP_FO/7 stores 7. encounter.code is read on
                // every pass, so it must be set whenever there are ids.
                if ((encounter.code.code == Constants.AMB && encounter.id[i].root == Constants.EncounterAMB_RegNoRoot) ||
                    (encounter.code.code == Constants.IMP && encounter.id[i].root == Constants.EncounterIMP_RegNoRoot))
                {
                    if (string.IsNullOrEmpty(encounter.id[i].extension))//proveravamo da li je podatak iz XML-a RegNo prazan
                        continue;
                    else
                    {   
                        _data[Resources.EncounterRegistryNumber] = encounter.id[i].extension;                       

                        //nađeno je, izlazimo
                        break;
                    }
                }
            }
            //nije nađeno, ništa ne radimo
        }

        public void SetContractName(Encounter encounter)
        {
            // Only the first reference is looked at, and each link in the chain is checked for
            // null. Any gap or an empty name text writes an empty string, so an earlier contract
            // name is cleared, unlike the encounter code and registry number, which keep theirs.
            if (encounter.reference != null && encounter.reference.Count > 0 && encounter.reference[0] != null && encounter.reference[0].contract != null && encounter.reference[0].contract.name != null && !string.IsNullOrEmpty(encounter.reference[0].contract.name.text))
            {
                _data[Resources.ContractName] = encounter.reference[0].contract.name.text;
            }
            else {
                _data[Resources.ContractName] = string.Empty;
            }
        }

        public void SetAdmissionDate(DateTime? admissionDate)
        {
            _data[Resources.AdmissionDate] = admissionDate.HasValue? String.Format("{0:d}", admissionDate.Value) : "";
        }

        public void SetDischargeDate(DateTime? dischargeDate)
        {
            _data[Resources.DischargeDate] = dischargeDate.HasValue ? String.Format("{0:d}", dischargeDate.Value) : "";
        }

        public void SetObservationNoteNumber(string observationNoteNumber)
        {
            // Null and empty both become an empty string, so this method never stores null.
            _data[Resources.ObservationNoteNumber] = string.IsNullOrEmpty(observationNoteNumber) ? "" : observationNoteNumber;
        }

        public void SetPatientOtherInfo(DMContext.PatientDetails patientDetails)
        {
          // A null argument returns before any key is touched.
          if (patientDetails == null)
              return;
          // Employer is copied as it is, even when null. The three coded values below are written
          // only when present, so a missing one keeps the key's earlier value.
          _data[Resources.PatientEmployerCompany] = patientDetails.Employer;
          if (patientDetails.Study != null)
          {
              _data[Resources.PatientEducationLevel] = patientDetails.Study.displayName;
          }
          if (patientDetails.Position != null)
          {
              _data[Resources.PatientPosition] = patientDetails.Position.displayName;
          }
          if (patientDetails.Occupation != null)
          {
              _data[Resources.PatientOccupation] = patientDetails.Occupation.displayName;
          }
        }
      
       /// <summary>
       /// Uses Add rather than the indexer, so a second run would give each key a second empty
       /// value; it is called only from the constructor.
       /// </summary>
       private void InitializeSchema()
        {
            _data.Add(Resources.PatientTitle, "");
            _data.Add(Resources.PatientName, "");
            _data.Add(Resources.PatientInitials, "");
            _data.Add(Resources.PatientSurname, "");
            _data.Add(Resources.PatientGender, "");
            _data.Add(Resources.PatientDateOfBirth, "");
            _data.Add(Resources.PatientAge, "");
            _data.Add(Resources.PatientAddress1, "");
            _data.Add(Resources.PatientAddress2, "");
            _data.Add(Resources.PatientCity, "");
            _data.Add(Resources.PatientCounty, "");
            _data.Add(Resources.PatientPostalCode, "");            
            _data.Add(Resources.PatientPhone, "");
            _data.Add(Resources.PatientMobile, "");
            _data.Add(Resources.PatientEMail, "");
            _data.Add(Resources.PatientFax, "");
            _data.Add(Resources.NationalIdentificationNumber, "");
            _data.Add(Resources.DoctorAddress1, "");
            _data.Add(Resources.DoctorAddress2, "");
            _data.Add(Resources.DoctorCity, "");
            _data.Add(Resources.DoctorCounty, "");
            _data.Add(Resources.DoctorDiscipline, "");
            _data.Add(Resources.DoctorName, "");
            _data.Add(Resources.DoctorPostalAddress, "");
            _data.Add(Resources.DoctorSurname, "");
            _data.Add(Resources.DoctorTitle, "");
            _data.Add(Resources.DoctorRegistrationNo, "");
            _data.Add(Resources.DepartmentAddress1, "");
            _data.Add(Resources.DepartmentAddress2, "");
            _data.Add(Resources.DepartmentCity, "");
            _data.Add(Resources.DepartmentCounty, "");
            _data.Add(Resources.DepartmentPostalCode, "");
            _data.Add(Resources.DepartmentName, "");
            _data.Add(Resources.DepartmentRegistrationNo, "");
            _data.Add(Resources.HealthcareFacilityAddress1, "");
            _data.Add(Resources.HealthcareFacilityAddress2, "");
            _data.Add(Resources.HealthcareFacilityPostalCode, "");
            _data.Add(Resources.HealthcareFacilityCity, "");
            _data.Add(Resources.HealthcareFacilityCounty, "");
            _data.Add(Resources.HealthcareFacilityName, "");
            _data.Add(Resources.HealthcareFacilityRegistrationNo, "");
            _data.Add(Resources.EncounterDate, "");
            _data.Add(Resources.AdmissionDate, "");
            _data.Add(Resources.DischargeDate, "");
            _data.Add(Resources.ObservationNoteNumber, "");
            _data.Add(Resources.EncounterRegistryNumber, "");            
            _data.Add(Resources.EncounterCode, "");
            _data.Add(Resources.PatientOccupation, "");
            _data.Add(Resources.PatientEmployerCompany, "");
            _data.Add(Resources.PatientPosition, "");
            _data.Add(Resources.PatientEducationLevel, "");
            _data.Add(Resources.DoctorNationalIdentificationNumber, "");
            _data.Add(Resources.ContractName, "");
        }
    }
}
