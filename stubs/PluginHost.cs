// Stand-in for the host program that loads the plug-ins: its plug-in contract, its DMContext,
// its preview control base and its DocumentManagementUtility, with only the members the
// plug-ins use. The real host is not part of this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using MinoTia.HL7.ITS;
using MinoTia.HL7.ITS.ADT;
using MinoTia.Library.EISClient.Entities;
using MinoTia.DocumentManagement;
using MinoTia.Plugins;

namespace MinoTia.Plugins
{
    public interface IPlugin
    {
        string PluginName { get; }
    }

    public interface ITemplate
    {
        Guid Id { get; set; }
        string Name { get; set; }
        byte[] Data { get; set; }
        string ClassCode { get; set; }
        string ItemType { get; set; }
        string MimeType { get; set; }
        string DocumentType { get; set; }
        Dictionary<string, object> Properties { get; }
    }

    public interface IFile
    {
        string Name { get; set; }
        byte[] Data { get; set; }
        string FormatCode { get; set; }
        Guid TemplateId { get; set; }
        string ClassCode { get; set; }
        Dictionary<string, object> Properties { get; }
    }

    public class Template : ITemplate
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public byte[] Data { get; set; }
        public string ClassCode { get; set; }
        public string ItemType { get; set; }
        public string MimeType { get; set; }
        public string DocumentType { get; set; }
        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();
    }

    public class DocumentFile : IFile
    {
        public string Name { get; set; }
        public byte[] Data { get; set; }
        public string FormatCode { get; set; }
        public string MimeType { get; set; }
        public Guid TemplateId { get; set; }
        public string ClassCode { get; set; }
        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();
    }

    public interface IPreviewControl
    {
    }

    public interface IDocumentViewerLite
    {
    }

    public delegate void ViewerDiscardedEventHandler(object sender, ViewerDiscardedEventArgs e);

    public class ViewerDiscardedEventArgs : EventArgs
    {
        public ViewerDiscardedEventArgs(bool modified)
        {
            Modified = modified;
        }

        public bool Modified { get; }
    }

    public delegate void DesignerDiscardedEventHandler(object sender, DesignerDiscardedEventArgs e);

    public class DesignerDiscardedEventArgs : EventArgs
    {
        public DesignerDiscardedEventArgs(bool changed)
        {
            Changed = changed;
        }

        public bool Changed { get; }
    }

    public interface IDocumentViewer
    {
        bool AllowNew { get; }
        bool AllowAttach { get; }
        string DisplayName { get; }
        string FilterPattern { get; set; }
        string TemplateFilterPattern { get; }
        Icon Icon { get; }
        IPreviewControl Preview { get; }
        event ViewerDiscardedEventHandler ViewerDiscarded;
        bool CanHandleFile(IFile file);
        bool CanHandleFile(string fileName, byte[] data);
        IFile Clone(IFile file, string newName);
        IFile GetFile();
        void Initialize(ITemplate template, IFile file, DMContext data);
        void New();
        string CreateNew();
        void Open();
        void Print(int copies);
        void ShowPrintPreview();
        IDocumentViewerLite CreateNewDocumentViewerLite();
        IFile CreateFile(byte[] data, string name);
        Icon GetIcon(IFile file);
        bool Sign();
    }

    public interface IFormDesigner
    {
        bool AllowNew { get; }
        bool AllowAttach { get; }
        string DisplayName { get; }
        string FilterPattern { get; set; }
        Icon Icon { get; }
        event DesignerDiscardedEventHandler DesignerDiscarded;
        void New();
        void Edit();
        ITemplate GetTemplate();
        void Initialize(ITemplate template, DMContext context);
        ITemplate CreateTemplate(byte[] data, string fileName);
        Icon GetIcon(ITemplate template);
    }
}

namespace MinoTia.DocumentManagement
{
    /// <summary>
    /// What the host knows of the current patient, encounter and organization when a plug-in runs.
    /// </summary>
    public class DMContext
    {
        public Encounter Encounter { get; set; }
        public Entity RecordTarget { get; set; }
        public Entity Attender { get; set; }
        public Entity HealthcareFacility { get; set; }
        public Entity RootOrganization { get; set; }
        public DateTime? AdmissionDate { get; set; }
        public DateTime? DischargeDate { get; set; }
        public string ObservationNoteNumber { get; set; }
        public PatientDetails PatientOtherInfo { get; set; }

        [XmlIgnore]
        public DataSet Other { get; set; }

        /// <summary>
        /// Counter key to an ArrayList whose first entry names the counter and whose second, when
        /// present, is the value it is mapped to.
        /// </summary>
        [XmlIgnore]
        public Hashtable IdMapping { get; set; } = new Hashtable();

        public class PatientDetails
        {
            public string Employer { get; set; }
            public CV Study { get; set; }
            public CV Position { get; set; }
            public CV Occupation { get; set; }
        }
    }
}

namespace MinoTia.DocumentManagement.Controls
{
    public class PreviewControlBase : UserControl, IPreviewControl
    {
        public PreviewControlBase(Control control, object commandBar, object commandManager)
        {
            control.Dock = DockStyle.Fill;
            Controls.Add(control);
        }
    }
}

namespace MinoTia.DocumentManagement.Utilities
{
    public static class DocumentManagementUtility
    {
        /// <summary>
        /// Writes the bytes to a file in the temp folder, under the name when one is given.
        /// </summary>
        public static string CreateFile(string name, byte[] data)
        {
            string path = string.IsNullOrEmpty(name) ? Path.GetTempFileName() : Path.Combine(Path.GetTempPath(), name);
            File.WriteAllBytes(path, data);
            return path;
        }

        public static IFile CreateFile(DMContext context, string name, string format, string mimeType, byte[] data)
        {
            return new DocumentFile { Name = name, FormatCode = format, MimeType = mimeType, Data = data };
        }

        public static bool CompareArrays(byte[] first, byte[] second)
        {
            if (first == null || second == null)
                return first == second;
            if (first.Length != second.Length)
                return false;
            for (int i = 0; i < first.Length; i++)
                if (first[i] != second[i])
                    return false;
            return true;
        }

        public static bool IsCounterMapped(string key, DMContext context)
        {
            ArrayList mapping = context.IdMapping[key] as ArrayList;
            return mapping != null && mapping.Count > 1 && mapping[1] != null;
        }
    }
}
