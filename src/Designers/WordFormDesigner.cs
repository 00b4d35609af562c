/*
 * Lets the user build or edit a Word template inside Word, then stores the bytes Word saved back
 * into the template. Initialize supplies the template and context. Edit writes the template's
 * bytes to a file and opens it. New starts a blank document on a temp file, fills it with merge
 * fields and saves it. Both paths go through CreateWrapper, whose close handler copies the saved
 * bytes into _template and raises DesignerDiscarded, reporting whether they changed.
 */
using System.Collections.Generic;
using MinoTia.Plugins;
using MinoTia.DocumentManagement.Word;
using System.Xml.Serialization;
using System.IO;
using System.Drawing;
using MinoTia.DocumentManagement.Utilities;

namespace MinoTia.DocumentManagement.Designers
{
    /// <summary>
    /// Summary description for WordFormDesigner.
    /// </summary>
    public partial class WordFormDesigner : IFormDesigner, IPlugin
    {

        /// <summary>
        /// Set by Initialize and may be null; the Word close handler then creates one.
        /// </summary>
        private ITemplate _template;
        /// <summary>
        /// Default file filter for Word templates; callers can replace it through FilterPattern.
        /// </summary>
        private string _filterPattern = "*.dot";
        private DMContext _context;
        private WordWrapper _wrapper;

        #region IFormDesigner Members

        #region IFormDesigner Properties

        public bool AllowNew
        {
            get { return true; }
        }

        public bool AllowAttach
        {
            get { return true; }
        }

        public event DesignerDiscardedEventHandler DesignerDiscarded;

        public string DisplayName
        {
            get { return Word.Properties.Resources.WordTemplateString; }
        }

        /// <summary>
        /// Needs a non-null template from Initialize, because _template.Data is read before Word
        /// starts; the file name returned by CreateFile becomes the path the wrapper later saves
        /// and reads back.
        /// </summary>
        public void Edit()
        {
            this.CreateWrapper(DocumentManagementUtility.CreateFile(string.Empty, _template.Data));
            _wrapper.Open();
            _wrapper.Show();
        }

        public string FilterPattern
        {
            get { return _filterPattern; }
            set { _filterPattern = value; }
        }

        public Icon Icon
        {
            get { return MinoTia.DocumentManagement.Word.Properties.Resources.Word_32_32b; }
        }

        /// <summary>
        /// Order matters: _wrapper.New must create the document before fields are added, and Save
        /// writes it to the temp path so the bytes read after Word closes come from that file.
        /// </summary>
        public void New()
        {
            this.CreateWrapper(Path.GetTempFileName());
            _wrapper.New();
            this.AddFields();
            _wrapper.AddCreateDateField();
            _wrapper.Save();
            _wrapper.Show();
        }

        #endregion

        public string PluginName
        {
            get { return "WORDTEMPLATE"; }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Every Edit or New gets a fresh wrapper, and the close handler is subscribed before Word
        /// is shown.
        /// </summary>
        private void CreateWrapper(string fileName)
        {
            _wrapper = new WordWrapper(fileName);
            _wrapper.WordClosed += new WordClosedEventHandler(_wrapper_WordClosed);
        }

        /// <summary>
        /// Runs after Word closes, on the wrapper's timer thread, with the bytes read back from the
        /// saved file.
        /// </summary>
        private void _wrapper_WordClosed(object sender, WordClosedEventArgs e)
        {
            bool changeState = false;

            // When New was used without a template, an empty one is made with no data and an empty
            // name.
            if (_template == null)
            {
                _template = this.CreateTemplate(null, string.Empty);
            }

            // Data is replaced only when the bytes differ, so closing Word over identical content
            // reports false to listeners.
            if (!DocumentManagementUtility.CompareArrays(e.Document, _template.Data))
            {
                _template.Data = e.Document;
                changeState = true;
            }

            this.OnDesignerDiscarded(new DesignerDiscardedEventArgs(changeState));
        }

        /// <summary>
        /// One merge field for each field of the merge schema, then one "!table!field!*!" field for
        /// each field of each table of CdaDsTemplate.xml beside this assembly.
        /// </summary>
        private void AddFields()
        {
            foreach (string field in new DocumentData().Data.AllKeys)
            {
                _wrapper.AddMergeField(field);
            }

            // The schema file is looked up in the folder of the assembly that defines this class.
            string fileName = Path.Combine(Path.GetDirectoryName(this.GetType().Assembly.Location), "CdaDsTemplate.xml");
            CdaDsTemplate cdaDsTemplate = this.DeserializeCdaDsTemplate(fileName);
            // A missing or unreadable file gives null, so only the merge-schema fields are added.
            if (cdaDsTemplate == null)
            {
                return;
            }
            foreach (CdaDsTemplateTable table in cdaDsTemplate.Tables)
            {
                foreach (CdaDsTemplateField field in table.Fields)
                {
                    // For table "Orders" with field "Total" this adds the merge field
                    // "!Orders!Total!*!".
                    _wrapper.AddMergeField(string.Format("!{0}!{1}!*!", table.name, field.name));
                }
            }
        }

        /// <summary>
        /// Any failure, whether in opening the file or in deserializing it, is swallowed and
        /// returns null.
        /// </summary>
        private CdaDsTemplate DeserializeCdaDsTemplate(string fileName)
        {
            CdaDsTemplate ret = null;
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(CdaDsTemplate));
                using (TextReader rdr = new StreamReader(fileName))
                {
                    ret = (CdaDsTemplate)ser.Deserialize(rdr);
                }
            }
            catch { }
            return ret;
        }

        protected void OnDesignerDiscarded(DesignerDiscardedEventArgs e)
        {
            if (this.DesignerDiscarded != null)
            {
                this.DesignerDiscarded(this, e);
            }
        }

        #endregion

        #region IFormDesigner Members

        public ITemplate GetTemplate()
        {
            return _template;
        }

        public void Initialize(ITemplate template, DMContext context)
        {
            _template = template;
            _context = context;
        }

        /// <summary>
        /// All type, class and coding values are fixed; only data and fileName come from the
        /// caller, and either may be null or empty, as the close handler passes.
        /// </summary>
        public ITemplate CreateTemplate(byte[] data, string fileName)
        {
            ITemplate template = new Template();
            template.ClassCode = "WORDTEMPLATE";
            template.ItemType = "TEMPLATE";
            template.MimeType = "application/msword";
            template.DocumentType = "CORRESPONDENCE";
            template.Name = fileName;
            template.Data = data;
            MinoTia.HL7.ITS.CV cv = new MinoTia.HL7.ITS.CV("CORRESPONDENCE", "DORLEMEX", null, null, null, null);
            template.Properties["typeCode"] = cv;
            List<MinoTia.HL7.ITS.CV> sections = new List<MinoTia.HL7.ITS.CV>();
            sections.Add(new MinoTia.HL7.ITS.CV("notSpecified", "DORLEMEX", null, null, null, null));
            template.Properties.Add("sections", sections);
            template.Properties.Add("templateUse", new MinoTia.HL7.ITS.CV("WORD", "DORLEMEX", null, null, null, null));
            return template;
        }

        /// <summary>
        /// The template argument is ignored, so every template gets the same Word icon.
        /// </summary>
        public Icon GetIcon(ITemplate template)
        {
            return this.Icon;
        }

        #endregion
    }
}
