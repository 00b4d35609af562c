/*
 * Drives Microsoft Word through COM interop for one file path. New or Open starts Word and gets a
 * document, and Show hooks the document's Close event before making Word visible. When the user
 * closes the document, the handler saves it to the path, quits Word and releases the COM objects.
 * A one-shot 500 ms timer then reads the file, retrying while it cannot be opened, and raises
 * WordClosed with its bytes on the timer's thread. Close instead shuts the document without saving
 * and releases Word.
 */
using System;
using Microsoft.Office.Interop.Word;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.IO;

namespace MinoTia.DocumentManagement.Word
{
    internal delegate void WordClosedEventHandler(object sender, WordClosedEventArgs e);
    /// <summary>
    /// Carries the full byte contents of the file read back after Word closed.
    /// </summary>
    internal class WordClosedEventArgs : EventArgs
    {
        private byte[] _document;
        public WordClosedEventArgs(byte[] document)
        {
            _document = document;
        }
        public byte[] Document
        {
            get { return _document; }
        }
    }

    internal partial class WordWrapper
    {
        /// <summary>
        /// With the one-second sleep in GetData, this allows about 100 seconds for the file to
        /// become readable.
        /// </summary>
        private const int MAX_RETRIES = 100;
        private string _fileName;
        private Microsoft.Office.Interop.Word.Document _doc;
        public event WordClosedEventHandler WordClosed;

        private Microsoft.Office.Interop.Word.Application _app;
        public WordWrapper(string fileName)
        {
            _fileName = fileName;
        }

        public Microsoft.Office.Interop.Word.Document Document
        {
            get { return _doc; }
        }

        /// <summary>
        /// Keeps the application object in _app, so Release() after a new document quits it too.
        /// </summary>
        public void New()
        {
            _app = new ApplicationClass();
            object missing = string.Empty;
            // Passes true as Documents.Add's NewTemplate argument, so the new document is created
            // as a template.
            object asTemplate = true;
            object documentType = Type.Missing;
            object visible = true;
            _doc = _app.Documents.Add(ref missing, ref asTemplate, ref documentType, ref visible);
        }

        public void Open()
        {
            // Reuses an application object already held, otherwise starts Word.
            if (_app == null)
            {
                _app = new ApplicationClass();
            }
            object filename = _fileName;
            object confirmConversions = false;
            object readOnly = false;
            object addToRecentFiles = false;
            object passwordDocument = Type.Missing;
            object passwordTemplate = Type.Missing;
            object revert = false;
            object writePasswordDocument = Type.Missing;
            object writePasswordTemplate = Type.Missing;
            object format = Type.Missing;
            object encoding = Type.Missing;
            object visible = true;
            object openAndRepair = Type.Missing;
            object documentDirection = Type.Missing;
            object noEncodingDialog = Type.Missing;
            object xmlTransform = Type.Missing;
            // Opens the file read-write and visible, with no conversion prompt and no entry in the
            // recent-files list.
            _doc = _app.Documents.Open(ref filename, ref confirmConversions, ref readOnly, ref addToRecentFiles, ref passwordDocument, ref passwordTemplate, ref revert, ref writePasswordDocument, ref writePasswordTemplate, ref format, ref encoding, ref visible, ref openAndRepair, ref documentDirection, ref noEncodingDialog, ref xmlTransform);
        }

        public void Save()
        {
            // Returns without doing anything when no document is held, such as after Release has
            // cleared _doc.
            if (_doc == null)
            {
                return;
            }

            object missing = Type.Missing;
            object filename = _fileName;
            // Always saves in Word document format to the wrapper's own path, whatever the file's
            // extension.
            object format = WdSaveFormat.wdFormatDocument;
            _doc.SaveAs(ref filename, ref format, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing);
        }

        public void SaveAs(string fileName, WdSaveFormat format)
        {
            if (_doc == null)
            {
                return;
            }

            // A null or empty name falls back to the wrapper's path.
            object filename = string.IsNullOrEmpty(fileName) ? _fileName : fileName;
            object f = format;
            object missing = Type.Missing;
            _doc.SaveAs(ref filename, ref f, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing);
        }

        public void Print(int copies)
        {
            object missing = Type.Missing;
            // Zero or negative counts print one copy; for example, -3 prints 1 copy. The count is
            // PrintOut's eighth argument, Copies.
            object numCopies = (copies <= 0 ? 1 : copies);
            _doc.PrintOut(ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref numCopies, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing);
        }

        public void ShowPrintPreview()
        {
            _doc.PrintPreview();
        }

        public void Show()
        {
            this.WireEvent();
            _doc.Application.Visible = true;
        }

        public void Close()
        {
            if (_doc == null)
            {
                return;
            }
            // false is passed as SaveChanges, so edits made since the last save are discarded.
            object doNotSave = false;
            object missing = Type.Missing;
            _doc.Close(ref doNotSave, ref missing, ref missing);
            this.Release();
        }

        public void AddMergeField(string text)
        {
            // Start and end are both 0, giving an empty range at the very start of the document,
            // where the field goes.
            object start = 0;
            object preserveFormatting = true;
            Microsoft.Office.Interop.Word.Range range = _doc.Range(ref start, ref start);
            object type = WdFieldType.wdFieldMergeField;
            object fieldText = text;
            _doc.Fields.Add(range, ref type, ref fieldText, ref preserveFormatting);
            // Adds a newline through the same range so fields do not run together.
            range.InsertAfter("\n");
        }
        public void AddCreateDateField()
        {
            object start = 0;
            object preserveFormatting = true;
            Microsoft.Office.Interop.Word.Range range = _doc.Range(ref start, ref start);
            object type = WdFieldType.wdFieldCreateDate;
            // No field text is given, so Word supplies the CREATEDATE field with no switches.
            object typeText = null;
            _doc.Fields.Add(range, ref type, ref typeText, ref preserveFormatting);
        }
        /// <summary>
        /// Quits Word before releasing the COM references, then nulls both fields so later Save or
        /// Close calls return early.
        /// </summary>
        private void Release()
        {
            object saveChanges = false;
            object missing = Type.Missing;
            if (_app != null)
            {
                _app.Quit(ref saveChanges, ref missing, ref missing);
            }
            if (Marshal.IsComObject(_doc))
            {
                Marshal.ReleaseComObject(_doc);
            }
            if (_app != null && Marshal.IsComObject(_app))
            {
                Marshal.ReleaseComObject(_app);
            }
            _doc = null;
            _app = null;
        }

        #region Events

        private void WireEvent()
        {
            ((DocumentEvents2_Event)_doc).Close += new DocumentEvents2_CloseEventHandler(docEvents_Close);
        }

        private void docEvents_Close()
        {
            // Save must run before Release, because Release nulls _doc and Save then returns
            // without writing.
            this.Save();
            this.Release();
            // The half-second delay gives Word time to release the file before it is read; GetData
            // still retries if the file is locked.
            System.Timers.Timer timer = new System.Timers.Timer(500);
            timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
            timer.AutoReset = false;
            timer.Start();
        }
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.OnWordClosed(new WordClosedEventArgs(this.GetData()));
        }

        private byte[] GetData()
        {
            FileStream stream = null;
            Exception err = null;
            int retries = 0;
            // Each failed open sleeps one second and retries; the first success leaves the loop.
            while (retries < MAX_RETRIES)
            {
                try
                {
                    stream = File.OpenRead(_fileName);
                }
                catch (Exception ex)
                {
                    err = ex;
                    Thread.Sleep(1000);
                    retries++;
                    continue;
                }
                break;
            }
            // After MAX_RETRIES failures, the last exception is rethrown on the timer thread.
            if (stream == null)
            {
                throw err;
            }
            // The buffer is sized from the stream length, and the whole file is read in a single
            // Read call.
            byte[] data = new byte[stream.Length];
            stream.Read(data, 0, (int)stream.Length);
            stream.Close();
            return data;
        }
        
        protected void OnWordClosed(WordClosedEventArgs e)
        {
            if (this.WordClosed != null)
            {
                this.WordClosed(this, e);
            }
        }
        #endregion
    }

}
