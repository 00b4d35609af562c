/*
 * Holds the identifier roots and encounter class codes that DocumentData compares with an
 * encounter's ids and code.
 */
using MinoTia.DocumentManagement;
using MinoTia.DocumentManagement.Word.Properties;
using MinoTia.Library.EISClient.Services;
using System.Xml.Serialization;
using MinoTia.DocumentManagement.Common;
using MinoTia.DocumentManagement.Common.CDA_Reports;
using MinoTia.HL7.ITS.ADT;
using MinoTia.Library.EISClient.Entities;

namespace MinoTia.DocumentManagement.Word
{
    public class Constants 
    {        
        public const string EncounterCodeRoot = @"IDM";
        /// <summary>
        /// This root is matched only when the encounter code is IMP, and the RegNo root below is
        /// matched only for AMB.
        /// </summary>
        public const string EncounterIMP_RegNoRoot = @"IMP_FO";
        public const string EncounterAMB_RegNoRoot = @"RegNo";
        public const string AMB = "AMB";
        public const string IMP = "IMP";
 
        public Constants()
        {            
        }
    }
}
