/*
 * Builds, shows, previews and prints Word documents through WordWrapper. New and CreateNew copy
 * the template bytes to a file, open it, write context values into merge fields, expand repeating
 * table rows from a DataSet and save. Open, Print and ShowPrintPreview open a file written from
 * the current document's bytes. Initialize must run first, because every operation reads the
 * template, file or context it stores. Each operation replaces the shared wrapper, and when a
 * subscribed wrapper reports Word closed, the returned bytes are copied into the document and
 * ViewerDiscarded is raised.
 */
using System;
using Microsoft.Office.Interop.Word;
using System.Collections;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;

using MinoTia.DocumentManagement.Controls;
using MinoTia.DocumentManagement.Word;
using MinoTia.DocumentManagement.Word.Properties;
using MinoTia.DocumentManagement.Utilities;
using MinoTia.Plugins;
using MinoTia.Library.EISClient.Entities;
using System.Xml.Serialization;
using System.Data;

namespace MinoTia.DocumentManagement.Viewers
{
    using Word = Microsoft.Office.Interop.Word;

    public class WordDocumentViewer : IDocumentViewer, IPlugin
    {
        #region Class members
        /// <summary>
        /// One code used as the file format code, the plugin name and the format of files built by
        /// CreateFile, so these three always agree.
        /// </summary>
        private const string FORMAT = "WORD";
        private ITemplate _template;
        private IFile _document;
        private DMContext _data;
        /// <summary>
        /// Replaced on every operation; only wrappers made through CreateWrapper are wired to the
        /// WordClosed handler.
        /// </summary>
        private WordWrapper _wrapper;
        private string _filterPattern = "*.doc";

        private WebBrowser _browser;
        /// <summary>
        /// Created on first use and then reused, so each preview navigates the same control.
        /// </summary>
        private WebBrowser Browser
        {
            get
            {
                if (_browser == null)
                    _browser = new WebBrowser();
                return _browser;
            }
        }
        #endregion

        #region Private Functions
        /// <summary>
        /// Expands each table row that holds a field marked "!*!" into one copy per row of the
        /// matching DataSet table, then removes the marked row. Example: a table with 3 rows
        /// produces three new rows whose fields read !0!, !1! and !2!, followed by deleting the
        /// marked row. FillTableData later fills those indexed fields, so this must run before it.
        /// </summary>
        private void TransformDynamicTablesToFixedTables(Microsoft.Office.Interop.Word.Document oDoc, DataSet data)
        {
            string table, column;
            int n, i;

            string strData = "";
            foreach (Word.Table t in oDoc.Tables)
            {

                foreach (Word.Row r in t.Rows)
                {
                    Word.Field templateField = null;
                    foreach (Word.Field rowField in r.Range.Fields)
                    {
                        // A row counts as repeatable only if a merge field has "!" as the fourth
                        // word of its code and "!*!" somewhere in its code.
                        if (rowField.Type == Word.WdFieldType.wdFieldMergeField &&
                            rowField.Code.Words[3].Text == "!" && rowField.Code.Text.Contains("!*!"))
                        {
                            templateField = rowField;
                            break;
                        }
                    }

                    if (templateField != null)
                    {
                        // The table specification runs from character 11 of the code up to the
                        // first backslash, which starts the field's switches.
                        n = templateField.Code.Text.IndexOf("\\");
                        strData = templateField.Code.Text.Substring(11, n - 11);
                        strData = strData.Trim();
                        // After splitting on '!', item 1 is the table name and item 2 the column
                        // name.
                        table = strData.Split('!')[1];
                        column = strData.Split('!')[2];
                        if (data.Tables.Contains(table) && data.Tables[table].Columns.Contains(column) &&
                            data.Tables[table].Rows.Count > 0 && data.Tables[table].Rows[0][column] != null)
                        {
                            // The range is narrowed from the whole table to just the marked row,
                            // from its first cell's start to its last cell's end.
                            Microsoft.Office.Interop.Word.Range oRange = t.Range;
                            oRange.Start = r.Cells[1].Range.Start;
                            oRange.End = r.Cells[r.Cells.Count].Range.End;
                            // The row is copied through the system clipboard, so the clipboard
                            // contents are replaced here and cleared once the row is expanded.
                            oRange.Copy();
                            // Each new row is inserted before the marked row, so copies appear in
                            // data order above it: 0, then 1, then 2.
                            object beforeRow = r;
                            for (i = 0; i < data.Tables[table].Rows.Count; i++)
                            {

                                Microsoft.Office.Interop.Word.Row newRow = t.Rows.Add(ref beforeRow);
                                oRange.Start = newRow.Cells[1].Range.Start;
                                oRange.End = newRow.Cells[newRow.Cells.Count].Range.End;
                                oRange.Paste();
                                foreach (Microsoft.Office.Interop.Word.Field field in oRange.Fields)
                                {
                                    if (field.Type == Microsoft.Office.Interop.Word.WdFieldType.wdFieldMergeField && field.Code.Words[3].Text == "!")
                                    {
                                        // The "*" placeholder becomes the data row index, which
                                        // makes each copy point at its own row for
                                        // SetTableFieldResult.
                                        field.Code.Text = field.Code.Text.Replace("!*!", string.Format("!{0}!", i));
                                        field.Update();
                                    }
                                }
                               
                            }
                            // The marked row is deleted only after all copies exist, because it is
                            // the insertion point for every Rows.Add call.
                            r.Delete();
                            
                            Clipboard.Clear();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one table value into a field whose fourth code word is "!"; fields without it are
        /// left untouched. Example: a spec splitting into table Orders, column Qty and index 1
        /// shows Orders row 1's Qty value. The field is blanked when the index is "*", is empty or
        /// lies past the last row, or when the table or column is missing. A non-numeric index or a
        /// code with no backslash throws, and the callers catch and trace that.
        /// </summary>
        private void SetTableFieldResult(Word.Field field, DataSet data)
        {
            string table, column;
            int n;

            string strData = "";
            if (field.Code.Words[3].Text == "!")
            {              
                n = field.Code.Text.IndexOf("\\");
                strData = field.Code.Text.Substring(11, n - 11);
                strData = strData.Trim();
                table = strData.Split('!')[1];
                column = strData.Split('!')[2];
                if (data.Tables.Contains(table) && data.Tables[table].Columns.Contains(column) &&
                    data.Tables[table].Rows.Count > 0 && data.Tables[table].Rows[0][column] != null)
                {
                    int index = -1;
                    // "*" survives only in rows that TransformDynamicTablesToFixedTables did not
                    // expand, such as when no DataSet table matched, so such fields end up empty.
                    if ((string.IsNullOrEmpty(strData.Split('!')[3])) || (strData.Split('!')[3].Equals("*")))
                        index = -1;
                    else
                        index = int.Parse(strData.Split('!')[3]);
                    if (index >= 0)
                    {
                        if (index < data.Tables[table].Rows.Count)
                            field.Result.Text = data.Tables[table].Rows[index][column].ToString();
                        else
                            field.Result.Text = string.Empty;
                    }
                    else
                        field.Result.Text = string.Empty;
                }
                else
                {
                    field.Result.Text = string.Empty;
                }
            }
        }

        /// <summary>
        /// Applies SetTableFieldResult to every field in every story range and then to the fields
        /// in each shape's text frame. Each failing field is traced with its full chain of inner
        /// exceptions, and the loop goes on to the next field.
        /// </summary>
        private void FillTableData(DataSet data)
        {
            foreach (Microsoft.Office.Interop.Word.Range r in this._wrapper.Document.StoryRanges)
            {
                foreach (Microsoft.Office.Interop.Word.Field field in r.Fields)
                {
                    try
                    {
                        SetTableFieldResult(field, data);
                    }
                    catch (Exception exc)
                    {
                        Trace.WriteLine(this.ToString());
                        Trace.WriteLine(exc.Message);
                        while (exc.InnerException != null)
                        {
                            exc = exc.InnerException;
                            Trace.WriteLine(exc.Message);
                        }
                        Trace.WriteLine("-------------");
                    }
                }
            }

            // Shapes whose text frame reports no text are skipped before their fields are read.
            foreach (Word.Shape shape in this._wrapper.Document.Shapes)
            {
                if (shape.TextFrame.HasText != 0)
                {
                    foreach (Microsoft.Office.Interop.Word.Field field in shape.TextFrame.TextRange.Fields)
                    {
                        try
                        {
                            SetTableFieldResult(field, data);
                        }
                        catch (Exception exc)
                        {
                            Trace.WriteLine(this.ToString());
                            Trace.WriteLine(exc.Message);
                            while (exc.InnerException != null)
                            {
                                exc = exc.InnerException;
                                Trace.WriteLine(exc.Message);
                            }
                            Trace.WriteLine("-------------");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a DocumentData from the context and writes its values into fields, using the
        /// trimmed fourth word of each field code as the lookup key. Errors on one field are traced
        /// and do not stop the others.
        /// </summary>
        private void Fill()
        {
            DocumentData data = new DocumentData();

            // With an encounter, patient, attender, facility, dates and encounter-specific values
            // are all set. The department and facility are set only when present.
            if (_data.Encounter != null)
            {
                EncounterWrapper encounter = new EncounterWrapper(_data.Encounter);

                data.SetEncounter(encounter);
                data.SetPatient(new PatientWrapper(_data.RecordTarget));
                data.SetAttender(new DoctorWrapper(_data.Attender));
                if (_data.HealthcareFacility != null) data.SetDepartment(new CompanyWrapper(_data.HealthcareFacility));
                if (_data.RootOrganization != null) data.SetHealthcareFacility(new CompanyWrapper(_data.RootOrganization));
                data.SetAdmissionDate(_data.AdmissionDate);
                data.SetDischargeDate(_data.DischargeDate);
                data.SetObservationNoteNumber(_data.ObservationNoteNumber);
                data.SetPatientOtherInfo(_data.PatientOtherInfo);
                data.SetEncounterCode(_data.Encounter);
                data.SetEncounterRegNo(_data.Encounter);
                data.SetContractName(_data.Encounter);
            }
            else if (_data.RecordTarget.EntityTypeIdentifier != null)
            {
                // Without an encounter, a person record target gets the same values minus the
                // encounter ones. Organizations and places end Fill without touching any field.
                // Any other identifier writes fields from a DocumentData on which no setter was
                // called.
                switch (_data.RecordTarget.EntityTypeIdentifier)
                {
                    case "HL7-RIM-V3-Person":
                        {
                            data.SetPatient(new PatientWrapper(_data.RecordTarget));
                            data.SetAttender(new DoctorWrapper(_data.Attender));
                            if (_data.HealthcareFacility != null) data.SetDepartment(new CompanyWrapper(_data.HealthcareFacility));
                            if (_data.RootOrganization != null) data.SetHealthcareFacility(new CompanyWrapper(_data.RootOrganization));
                            data.SetAdmissionDate(_data.AdmissionDate);
                            data.SetDischargeDate(_data.DischargeDate);
                            data.SetObservationNoteNumber(_data.ObservationNoteNumber);
                            data.SetPatientOtherInfo(_data.PatientOtherInfo);
                            break;
                        }
                    case "HL7-RIM-V3-Organization":
                    case "HL7-RIM-V3-Place":
                        {
                            return;
                        }
                }
            }


            // In the story ranges, a field is overwritten only when the data has a non-null value
            // for its key, so unknown fields keep their existing result.
            foreach (Microsoft.Office.Interop.Word.Range r in this._wrapper.Document.StoryRanges)
            {
                foreach (Microsoft.Office.Interop.Word.Field field in r.Fields)
                {
                    try
                    {
                        string field_word = field.Code.Words[3].Text.Trim();
                        if (data.Data[field_word] != null)
                        {
                            field.Result.Text = data.Data[field_word];
                        }
                    }
                    catch (Exception exc)
                    {
                        Trace.WriteLine(this.ToString());
                        Trace.WriteLine(exc.Message);
                        while (exc.InnerException != null)
                        {
                            exc = exc.InnerException;
                            Trace.WriteLine(exc.Message);
                        }
                        Trace.WriteLine("-------------");
                    }
                }
            }

            foreach (Word.Shape shape in this._wrapper.Document.Shapes)
            {
                if (shape.TextFrame.HasText != 0)
                {
                    foreach (Microsoft.Office.Interop.Word.Field field in shape.TextFrame.TextRange.Fields)
                    {
                        try
                        {
                            string field_word = field.Code.Words[3].Text.Trim();
                            field.Result.Text = data.Data[field_word];
                        }
                        catch (Exception exc)
                        {
                            Trace.WriteLine(this.ToString());
                            Trace.WriteLine(exc.Message);
                            while (exc.InnerException != null)
                            {
                                exc = exc.InnerException;
                                Trace.WriteLine(exc.Message);
                            }
                            Trace.WriteLine("-------------");
                        }
                    }
                }
            }
        }

        #endregion

        #region IDocumentViewer Members

        public bool AllowNew
        {
            get
            {
                return true;
            }
        }

        public bool AllowAttach
        {
            get 
            {
                return true;
            }
        }

        /// <summary>
        /// Matches on the format code, or on a ".doc" ending compared in lower case, so
        /// "REPORT.DOC" is accepted.
        /// </summary>
        public bool CanHandleFile(IFile file)
        {
            return (file.FormatCode == FORMAT || file.Name.ToLower().EndsWith(".doc"));
        }

        /// <summary>
        /// Raw name and bytes are never accepted by this viewer.
        /// </summary>
        public bool CanHandleFile(string fileName, byte[] data)
        {
            return false;
        }

        /// <summary>
        /// The copy passes through CreateFile, so it takes this viewer's template id, class code
        /// and type code and not the source file's.
        /// </summary>
        public IFile Clone(IFile file, string newName)
        {
            return CreateFile(file.Data, newName);
        }

        public string DisplayName
        {
            get { return Resources.WordDocumentString; }
        }

        public string FilterPattern
        {
            get
            {
                return _filterPattern;
            }
            set
            {
                _filterPattern = value;
            }
        }

        public string TemplateFilterPattern
        {
            get
            {
                return "*.dot";
            }
        }

        public IFile GetFile()
        {
            return _document;
        }

        public Icon Icon
        {
            get
            {
                return Resources.Word_32_32b;
            }
        }

        /// <summary>
        /// Only stores the values; no Word instance is opened until an operation runs.
        /// </summary>
        public void Initialize(ITemplate template, IFile file, DMContext data)
        {
            _template = template;
            _document = file;
            _data = data;
        }

        /// <summary>
        /// Fills a new document from the template and leaves it open in Word for editing. The
        /// edited bytes come back later through _wrapper_WordClosed.
        /// </summary>
        public void New()
        {
            // Creation stops with an error when the "DOC" counter is not mapped; the message
            // appends the first entry of the context's "DOC" id mapping.
            if (!DocumentManagementUtility.IsCounterMapped("DOC", _data))
            {
                throw new Exception(Resources.IDMError + " " +
                    (_data.IdMapping["DOC"] as System.Collections.ArrayList)[0]);
            }

            this.CreateWrapper(DocumentManagementUtility.CreateFile("", _template.Data));
            this._wrapper.Open();
            // Plain fields are filled before the table steps, and row expansion must precede
            // FillTableData so the indexed fields exist when they are filled.
            Fill();
            // The table steps run only when the context's Other value is a DataSet.
            if (_data.Other is DataSet && _data != null)
            {
                this.TransformDynamicTablesToFixedTables(this._wrapper.Document, _data.Other as DataSet);
                this.FillTableData(_data.Other as DataSet);
            }
            // Saving before Show keeps the filled content in the file that Word opens.
            this._wrapper.Save();
            this._wrapper.Show();
        }

        /// <summary>
        /// Runs the same fill as New but closes Word without showing it, and returns the name of
        /// the filled file to the caller.
        /// </summary>
        public string CreateNew()
        {
            string fileName = DocumentManagementUtility.CreateFile("", _template.Data);
            this.CreateWrapper(fileName);
            this._wrapper.Open();
            Fill();
            if (_data.Other is DataSet && _data != null)
            {
                this.TransformDynamicTablesToFixedTables(this._wrapper.Document, _data.Other as DataSet);
                this.FillTableData(_data.Other as DataSet);
            }
            this._wrapper.Save();
            this._wrapper.Close();
            return fileName;
        }

        public void Open()
        {
            this.CreateWrapper(DocumentManagementUtility.CreateFile("", _document.Data));
            this._wrapper.Open();
            this._wrapper.Show();
        }

        /// <summary>
        /// Each read closes any current wrapper and converts the document to HTML. Example: a file
        /// named "x" is saved as "x.html" and loaded into the shared browser.
        /// </summary>
        public IPreviewControl Preview
        {
            get
            {
                if (_wrapper != null)
                    _wrapper.Close();

                string fileName = DocumentManagementUtility.CreateFile("", _document.Data);

                // Built directly without the WordClosed subscription, so closing this preview
                // wrapper does not reach _wrapper_WordClosed or raise ViewerDiscarded.
                this._wrapper = new WordWrapper(fileName);
                this._wrapper.Open();

                fileName += ".html";

                this._wrapper.SaveAs(fileName, Word.WdSaveFormat.wdFormatHTML);
                _wrapper.Close();

                this.Browser.Navigate(fileName);

                return new PreviewControlBase(Browser, null, null);
            }
        }

        /// <summary>
        /// A fresh file and wrapper are made for each print, and the copy count is passed to the
        /// wrapper unchanged.
        /// </summary>
        public void Print(int copies)
        {
            CreateWrapper(DocumentManagementUtility.CreateFile("", _document.Data));
            _wrapper.Open();
            _wrapper.Print(copies);
        }

        public void ShowPrintPreview()
        {
            this.CreateWrapper(DocumentManagementUtility.CreateFile("", _document.Data));
            this._wrapper.Open();
            this._wrapper.Show();
            this._wrapper.ShowPrintPreview();
        }

        public event ViewerDiscardedEventHandler ViewerDiscarded;

        #endregion

        #region IPlugin Members

        /// <summary>
        /// No lightweight viewer exists for this format, so callers receive null.
        /// </summary>
        public IDocumentViewerLite CreateNewDocumentViewerLite()
        {
            return null;
        }

        #endregion

        #region IPlugin Members

        public string PluginName
        {
            get
            {
                return FORMAT;
            }
        }

        /// <summary>
        /// The handler is attached here so that closing Word hands the edited bytes back to this
        /// viewer.
        /// </summary>
        private void CreateWrapper(string fileName)
        {
            _wrapper = new WordWrapper(fileName);
            _wrapper.WordClosed += new MinoTia.DocumentManagement.Word.WordClosedEventHandler(_wrapper_WordClosed);
        }

        /// <summary>
        /// Wraps bytes in a new IFile with this viewer's format and MIME type. With a template, the
        /// file takes the template's id, and its name too when the given name is null or empty.
        /// </summary>
        public IFile CreateFile(byte[] data, string name)
        {
            IFile file = DocumentManagementUtility.CreateFile(_data, name, FORMAT, "application/msword", data);
            if (_template != null)
            {
                file.TemplateId = _template.Id;
                if (string.IsNullOrEmpty(file.Name))
                    file.Name = _template.Name;
            }

            // Every file gets the same class code and a LOINC consultation-note type code,
            // whatever its content.
            file.ClassCode = "CORRESPONDENCE";
            file.Properties["typeCode"] = new MinoTia.HL7.ITS.CV("11488-4", "2.16.840.1.113883.6.1", "LOINC", null, "Consultation Note", null);

            return file;
        }

        public Icon GetIcon(IFile file)
        {
            return this.Icon;
        }

        public bool Sign()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion

        #region Events
        /// <summary>
        /// Runs when Word closes on a subscribed wrapper. It stores the returned bytes only when
        /// they differ from the current ones, and reports that as the modified flag. Any exception
        /// is shown in a message box built from the "DOC" id mapping.
        /// </summary>
        private void _wrapper_WordClosed(object sender, WordClosedEventArgs e)
        {
            try
            {
                bool modified = false;
                // After New or CreateNew there may be no file yet, so an empty one is created to
                // receive the bytes.
                if (_document == null)
                {
                    _document = CreateFile(null, "");
                }
                if (!DocumentManagementUtility.CompareArrays(e.Document, _document.Data))
                {
                    _document.Data = e.Document;
                    modified = true;
                }
                OnViewerDiscarded(new ViewerDiscardedEventArgs(modified));
            }
            catch (Exception)
            {
                MessageBox.Show(Resources.IDMError + " " + (_data.IdMapping["DOC"] as System.Collections.ArrayList)[0]);
            }
        }
        #endregion

        #region Protected members

        /// <summary>
        /// Raising is skipped when nothing has subscribed to the event.
        /// </summary>
        protected void OnViewerDiscarded(ViewerDiscardedEventArgs e)
        {
            if (ViewerDiscarded != null)
            {
                ViewerDiscarded(this, e);
            }
        }

        #endregion
    }
}
