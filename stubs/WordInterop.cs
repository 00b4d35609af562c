// Stand-in for Microsoft Word's interop API, written from the plug-ins' calls: there is no Word
// and no COM here. A document is body content (text, fields, and tables of rows of cells holding
// the same kind of content) plus shapes holding text, kept in a plain XML file, for example:
//   <document><body>Dear <field code=" MERGEFIELD PatientName \* MERGEFORMAT ">«PatientName»</field>,
//   <table><row><cell>Name</cell></row></table></body><shape>Ref. <field code="..."/></shape></document>
// Text, a field's result and the text in cells are kept as written, white space included.
// Positions count one per character, one per field and one at the end of each cell and row.
// Showing, printing and print preview write the document's text to standard output; quitting
// writes a line there too.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Word
{
    public enum WdFieldType { wdFieldEmpty = -1, wdFieldCreateDate = 21, wdFieldMergeField = 59 }

    public enum WdSaveFormat { wdFormatDocument = 0, wdFormatHTML = 8 }

    public delegate void DocumentEvents2_CloseEventHandler();

    public interface DocumentEvents2_Event
    {
        event DocumentEvents2_CloseEventHandler Close;
    }

    public interface Application
    {
        Documents Documents { get; }
        bool Visible { get; set; }
        void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument);
    }

    public class ApplicationClass : Application
    {
        /// <summary>
        /// The documents open in every application object, where whoever plays Word's user can
        /// reach them and close them.
        /// </summary>
        public static readonly List<Document> OpenDocuments = new List<Document>();
        private bool _visible;

        public Documents Documents
        {
            get { return new Documents(this); }
        }

        /// <summary>
        /// Showing Word writes each of its open documents to standard output.
        /// </summary>
        public bool Visible
        {
            get { return _visible; }
            set
            {
                _visible = value;
                if (value)
                    foreach (Document document in OpenDocuments.FindAll(d => d.Application == this))
                        document.Write("Word shows");
            }
        }

        public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
            foreach (Document document in OpenDocuments.FindAll(d => d.Application == this))
                document.Close(ref SaveChanges, ref OriginalFormat, ref RouteDocument);
            Console.WriteLine("--- Word quits ---");
        }
    }

    public class Documents
    {
        private readonly Application _application;

        internal Documents(Application application)
        {
            _application = application;
        }

        public Document Add(ref object Template, ref object NewTemplate, ref object DocumentType, ref object Visible)
        {
            return Register(new Document(_application, null, null));
        }

        public Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles,
            ref object PasswordDocument, ref object PasswordTemplate, ref object Revert, ref object WritePasswordDocument,
            ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible, ref object OpenAndRepair,
            ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform)
        {
            return Register(new Document(_application, (string)FileName, File.ReadAllBytes((string)FileName)));
        }

        private static Document Register(Document document)
        {
            ApplicationClass.OpenDocuments.Add(document);
            return document;
        }
    }

    public class _Document
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        private readonly List<object> _body;
        private readonly List<Shape> _shapes = new List<Shape>();
        private readonly byte[] _loadedBytes;
        private readonly string _loadedXml;
        private string _path;
        internal DocumentEvents2_CloseEventHandler _close;

        internal _Document(Application application, string path, byte[] data)
        {
            Application = application;
            _path = path;
            XElement root = data == null ? new XElement("document", new XElement("body"))
                : XElement.Load(new MemoryStream(data), LoadOptions.PreserveWhitespace);
            _body = Read(root.Element("body"));
            foreach (XElement shape in root.Elements("shape"))
                _shapes.Add(new Shape(new TextFrame(this, Read(shape))));
            // An unchanged document saves to the bytes it was read from.
            _loadedBytes = data;
            _loadedXml = data == null ? null : ToXml();
        }

        public Application Application { get; private set; }

        public IEnumerable<Table> Tables
        {
            get { return _body.OfType<Table>().ToList(); }
        }

        public IEnumerable<Range> StoryRanges
        {
            get { return new[] { new Range(this, _body, 0, Length(_body)) }; }
        }

        public IEnumerable<Shape> Shapes
        {
            get { return _shapes.ToList(); }
        }

        public Fields Fields
        {
            get { return new Fields(new Range(this, _body, 0, Length(_body))); }
        }

        public Range Range(ref object Start, ref object End)
        {
            return new Range(this, _body, (int)Start, (int)End);
        }

        public void SaveAs(ref object FileName, ref object FileFormat, ref object LockComments, ref object Password,
            ref object AddToRecentFiles, ref object WritePassword, ref object ReadOnlyRecommended, ref object EmbedTrueTypeFonts,
            ref object SaveNativePictureFormat, ref object SaveFormsData, ref object SaveAsAOCELetter, ref object Encoding,
            ref object InsertLineBreaks, ref object AllowSubstitutions, ref object LineEnding, ref object AddBiDiMarks)
        {
            string path = (string)FileName;
            if (WdSaveFormat.wdFormatHTML.Equals(FileFormat))
            {
                XElement body = new XElement("body", Html(_body), _shapes.Select(s => new XElement("div", Html(s.TextFrame.content))));
                File.WriteAllText(path, "<!DOCTYPE html>" + new XElement("html", new XElement("head",
                    new XElement("meta", new XAttribute("charset", "utf-8"))), body).ToString(SaveOptions.DisableFormatting), Utf8);
                return;
            }
            string xml = ToXml();
            File.WriteAllBytes(path, xml == _loadedXml ? _loadedBytes : Utf8.GetBytes(xml));
            _path = path;
        }

        /// <summary>
        /// The printer's stand-in: writes the document to standard output once per copy.
        /// </summary>
        public void PrintOut(ref object Background, ref object Append, ref object Range, ref object OutputFileName,
            ref object From, ref object To, ref object Item, ref object Copies, ref object Pages, ref object PageType,
            ref object PrintToFile, ref object Collate, ref object ActivePrinterMacGX, ref object ManualDuplexPrint,
            ref object PrintZoomColumn, ref object PrintZoomRow, ref object PrintZoomPaperWidth, ref object PrintZoomPaperHeight)
        {
            int copies = Copies is int ? (int)Copies : 1;
            for (int copy = 1; copy <= copies; copy++)
                Write(string.Format("Printer, copy {0} of {1}", copy, copies));
        }

        public void PrintPreview()
        {
            Write("Print preview");
        }

        /// <summary>
        /// Raises the Close event for the handlers wired to it, once, then the document is gone
        /// from Word.
        /// </summary>
        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
            if (ApplicationClass.OpenDocuments.Remove((Document)this) && _close != null)
                _close();
        }

        internal void Write(string title)
        {
            Console.WriteLine("--- {0}: {1} ---", title, _path ?? "new document");
            Console.WriteLine(Text(_body));
            foreach (Shape shape in _shapes)
                Console.WriteLine("[shape] " + Text(shape.TextFrame.content));
        }

        internal Range RangeOf(object node)
        {
            Place place = Walk().First(p => p.Node == node);
            return new Range(this, place.Story, place.Start, place.End);
        }

        /// <summary>
        /// Every node of every story with its position, in document order, each cell, row and
        /// table after what it holds.
        /// </summary>
        internal List<Place> Walk()
        {
            List<Place> places = new List<Place>();
            Walk(_body, _body, 0, places);
            foreach (Shape shape in _shapes)
                Walk(shape.TextFrame.content, shape.TextFrame.content, 0, places);
            return places;
        }

        private static int Walk(List<object> story, IEnumerable nodes, int position, List<Place> places)
        {
            foreach (object node in nodes)
            {
                int start = position;
                IEnumerable children = Children(node);
                if (children == null)
                    position += node is string ? ((string)node).Length : 1;
                else
                    position = Walk(story, children, position, places) + (node is Table ? 0 : 1);
                places.Add(new Place { Node = node, Story = story, Start = start, End = position });
            }
            return position;
        }

        internal static int Length(List<object> story)
        {
            return Walk(story, story, 0, new List<Place>());
        }

        private static IEnumerable Children(object node)
        {
            return node is Table ? ((Table)node).rows : node is Row ? ((Row)node).cells : node is Cell ? (IEnumerable)((Cell)node).content : null;
        }

        /// <summary>
        /// Puts a node at a position of a story, splitting the text there; not inside a table.
        /// </summary>
        internal static void Insert(List<object> story, int position, object node)
        {
            int i = 0;
            for (; i < story.Count && position > 0; i++)
            {
                int length = Length(story.GetRange(i, 1));
                if (position < length)
                {
                    string text = story[i] as string;
                    if (text == null)
                        throw new NotSupportedException("The Word stand-in inserts only into text or between fields and tables.");
                    story[i] = text.Substring(0, position);
                    story.Insert(++i, text.Substring(position));
                    break;
                }
                position -= length;
            }
            story.Insert(i, node);
        }

        internal List<object> Read(XElement story)
        {
            List<object> nodes = new List<object>();
            foreach (XNode node in story.Nodes())
            {
                XElement element = node as XElement;
                if (node is XText)
                    nodes.Add(((XText)node).Value);
                else if (element != null && element.Name == "field")
                    nodes.Add(new Field((string)element.Attribute("code"), element.Value));
                else if (element != null && element.Name == "table")
                {
                    Table table = new Table(this);
                    foreach (XElement rowElement in element.Elements("row"))
                    {
                        Row row = new Row(table);
                        foreach (XElement cell in rowElement.Elements("cell"))
                            row.cells.Add(new Cell(this, Read(cell)));
                        table.rows.Add(row);
                    }
                    nodes.Add(table);
                }
            }
            return nodes;
        }

        private string ToXml()
        {
            return new XElement("document", ToXml("body", _body), _shapes.Select(s => ToXml("shape", s.TextFrame.content)))
                .ToString(SaveOptions.DisableFormatting);
        }

        internal static XElement ToXml(string name, IEnumerable nodes)
        {
            return new XElement(name, nodes.Cast<object>().Select(node => node is string ? new XText((string)node)
                : node is Field ? new XElement("field", new XAttribute("code", ((Field)node).code), ((Field)node).result)
                : (object)ToXml(node is Table ? "table" : node is Row ? "row" : "cell", Children(node))));
        }

        private static IEnumerable<object> Html(IEnumerable nodes)
        {
            foreach (object node in nodes)
            {
                if (node is string)
                {
                    string[] lines = ((string)node).Split('\n');
                    yield return lines[0];
                    foreach (string line in lines.Skip(1))
                    {
                        yield return new XElement("br");
                        yield return line;
                    }
                }
                else if (node is Field)
                    yield return ((Field)node).result;
                else
                    yield return new XElement(node is Table ? "table" : node is Row ? "tr" : "td", Html(Children(node)));
            }
        }

        private static string Text(IEnumerable nodes)
        {
            return string.Concat(nodes.Cast<object>().Select(node => node is string ? (string)node
                : node is Field ? ((Field)node).result
                : node is Table ? Text(Children(node))
                : node is Row ? "|" + Text(Children(node)) + "\n"
                : " " + Text(Children(node)) + " |"));
        }
    }

    public class Document : _Document, DocumentEvents2_Event
    {
        internal Document(Application application, string path, byte[] data) : base(application, path, data)
        {
        }

        event DocumentEvents2_CloseEventHandler DocumentEvents2_Event.Close
        {
            add { _close += value; }
            remove { _close -= value; }
        }
    }

    internal class Place
    {
        public object Node;
        public List<object> Story;
        public int Start;
        public int End;
    }

    public class Range
    {
        /// <summary>
        /// The cells that Copy took, as Paste puts them back.
        /// </summary>
        private static List<XElement> _clipboard = new List<XElement>();
        private readonly _Document _document;
        private readonly List<object> _story;

        internal Range(_Document document, List<object> story, int start, int end)
        {
            _document = document;
            _story = story;
            Start = start;
            End = end;
        }

        protected Range()
        {
        }

        public int Start { get; set; }
        public int End { get; set; }

        public virtual string Text
        {
            get { throw new NotSupportedException("The Word stand-in reads text only from a field's code or result."); }
            set { throw new NotSupportedException("The Word stand-in writes text only to a field's code or result."); }
        }

        public Words Words
        {
            get { return new Words(Text); }
        }

        public Fields Fields
        {
            get { return new Fields(this); }
        }

        internal IEnumerable<object> Inside()
        {
            return _document.Walk().Where(p => p.Story == _story && p.Start >= Start && p.End <= End).Select(p => p.Node);
        }

        /// <summary>
        /// Takes the cells that lie in the range.
        /// </summary>
        public void Copy()
        {
            _clipboard = Inside().OfType<Cell>().Select(c => _Document.ToXml("cell", c.content)).ToList();
        }

        /// <summary>
        /// Puts the copied cells' content into the cells that lie in the range, in order; the range
        /// then covers them.
        /// </summary>
        public void Paste()
        {
            List<Cell> cells = Inside().OfType<Cell>().ToList();
            for (int i = 0; i < cells.Count && i < _clipboard.Count; i++)
                cells[i].content = _document.Read(_clipboard[i]);
            if (cells.Count == 0)
                return;
            Start = cells[0].Range.Start;
            End = cells[cells.Count - 1].Range.End;
        }

        public void InsertAfter(string Text)
        {
            _Document.Insert(_story, End, Text);
            End += Text.Length;
        }

        /// <summary>
        /// Puts a field at the start of the range, which then covers it.
        /// </summary>
        internal void InsertField(Field field)
        {
            _Document.Insert(_story, Start, field);
            End = Start + 1;
        }
    }

    internal class TextRange : Range
    {
        private readonly Func<string> _get;
        private readonly Action<string> _set;

        internal TextRange(Func<string> get, Action<string> set)
        {
            _get = get;
            _set = set;
        }

        public override string Text
        {
            get { return _get(); }
            set { _set(value); }
        }
    }

    /// <summary>
    /// Splits text as Word does for field codes: a run of letters or digits, or any other single
    /// character, together with the spaces that follow it, is a word.
    /// </summary>
    public class Words
    {
        private readonly List<string> _words = new List<string>();

        internal Words(string text)
        {
            for (int i = 0; i < text.Length;)
            {
                int start = i;
                if (char.IsLetterOrDigit(text[i]))
                    while (i < text.Length && char.IsLetterOrDigit(text[i]))
                        i++;
                else
                    i++;
                while (i < text.Length && text[i] == ' ')
                    i++;
                _words.Add(text.Substring(start, i - start));
            }
        }

        public int Count
        {
            get { return _words.Count; }
        }

        public Range this[int index]
        {
            get
            {
                string word = _words[index - 1];
                return new TextRange(() => word, value => { throw new NotSupportedException("The Word stand-in does not edit single words."); });
            }
        }
    }

    public class Fields : IEnumerable
    {
        private static readonly Dictionary<WdFieldType, string> Keywords = new Dictionary<WdFieldType, string>
        {
            { WdFieldType.wdFieldMergeField, "MERGEFIELD" },
            { WdFieldType.wdFieldCreateDate, "CREATEDATE" },
        };
        private readonly Range _range;

        internal Fields(Range range)
        {
            _range = range;
        }

        /// <summary>
        /// The fields in the range when enumeration starts, in document order.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return _range.Inside().OfType<Field>().ToList().GetEnumerator();
        }

        public Field Add(Range Range, ref object Type, ref object Text, ref object PreserveFormatting)
        {
            Field field = new Field(" " + Keywords[(WdFieldType)Type] + (Text == null ? "" : " " + Text)
                + (true.Equals(PreserveFormatting) ? " \\* MERGEFORMAT" : "") + " ", null);
            field.Update();
            Range.InsertField(field);
            return field;
        }

        internal static WdFieldType TypeOf(string code)
        {
            string keyword = code.Trim().Split(' ')[0];
            return Keywords.Where(k => k.Value == keyword).Select(k => k.Key).DefaultIfEmpty(WdFieldType.wdFieldEmpty).First();
        }
    }

    public class Field
    {
        internal string code;
        internal string result;

        internal Field(string code, string result)
        {
            this.code = code;
            this.result = result;
        }

        public WdFieldType Type
        {
            get { return Fields.TypeOf(code); }
        }

        public Range Code
        {
            get { return new TextRange(() => code, value => code = value); }
        }

        public Range Result
        {
            get { return new TextRange(() => result, value => result = value); }
        }

        /// <summary>
        /// A merge field shows its name between chevrons; a CREATEDATE field shows today's date.
        /// </summary>
        public bool Update()
        {
            if (Type == WdFieldType.wdFieldCreateDate)
                result = DateTime.Today.ToString("d");
            else if (Type == WdFieldType.wdFieldMergeField)
                result = "«" + code.Trim().Substring("MERGEFIELD".Length).Split('\\')[0].Trim() + "»";
            return true;
        }
    }

    public class Node
    {
        internal readonly _Document document;

        internal Node(_Document document)
        {
            this.document = document;
        }

        public Range Range
        {
            get { return document.RangeOf(this); }
        }
    }

    public class Table : Node
    {
        internal readonly List<Row> rows = new List<Row>();

        internal Table(_Document document) : base(document)
        {
        }

        public Rows Rows
        {
            get { return new Rows(this); }
        }
    }

    public class Rows : IEnumerable
    {
        private readonly Table _table;

        internal Rows(Table table)
        {
            _table = table;
        }

        /// <summary>
        /// The rows when enumeration starts, so rows may be added or deleted meanwhile.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return _table.rows.ToList().GetEnumerator();
        }

        /// <summary>
        /// Inserts a row of as many empty cells above the given row, or below the last one.
        /// </summary>
        public Row Add(ref object BeforeRow)
        {
            Row before = BeforeRow as Row;
            Row row = new Row(_table);
            foreach (Cell cell in (before ?? _table.rows.Last()).cells)
                row.cells.Add(new Cell(_table.document, new List<object>()));
            _table.rows.Insert(before == null ? _table.rows.Count : _table.rows.IndexOf(before), row);
            return row;
        }
    }

    public class Row : Node
    {
        private readonly Table _table;
        internal readonly List<Cell> cells = new List<Cell>();

        internal Row(Table table) : base(table.document)
        {
            _table = table;
        }

        public Cells Cells
        {
            get { return new Cells(cells); }
        }

        public void Delete()
        {
            _table.rows.Remove(this);
        }
    }

    public class Cells
    {
        private readonly List<Cell> _cells;

        internal Cells(List<Cell> cells)
        {
            _cells = cells;
        }

        public int Count
        {
            get { return _cells.Count; }
        }

        public Cell this[int index]
        {
            get { return _cells[index - 1]; }
        }
    }

    public class Cell : Node
    {
        internal List<object> content;

        internal Cell(_Document document, List<object> content) : base(document)
        {
            this.content = content;
        }
    }

    public class Shape
    {
        internal Shape(TextFrame textFrame)
        {
            TextFrame = textFrame;
        }

        public TextFrame TextFrame { get; private set; }
    }

    public class TextFrame
    {
        private readonly _Document _document;
        internal readonly List<object> content;

        internal TextFrame(_Document document, List<object> content)
        {
            _document = document;
            this.content = content;
        }

        /// <summary>
        /// -1, Word's true, when the frame holds anything; else 0.
        /// </summary>
        public int HasText
        {
            get { return _Document.Length(content) > 0 ? -1 : 0; }
        }

        public Range TextRange
        {
            get { return new Range(_document, content, 0, _Document.Length(content)); }
        }
    }
}
