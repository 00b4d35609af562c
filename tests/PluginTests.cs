using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Interop.Word;
using MinoTia.DocumentManagement;
using MinoTia.DocumentManagement.Designers;
using MinoTia.DocumentManagement.Viewers;
using MinoTia.DocumentManagement.Word;
using MinoTia.HL7.ITS;
using MinoTia.HL7.ITS.ADT;
using MinoTia.Library.EISClient.Entities;
using MinoTia.Plugins;
using Xunit;

// The Word stand-in's open documents and the console are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WordPlugins.Tests
{
    public class PluginTests
    {
        private static string F(string name)
        {
            return "<field code=\" MERGEFIELD " + name + " \\* MERGEFORMAT \">«" + name + "»</field>";
        }

        private static readonly string Letter = "<document><body>Dear " + F("PatientName") + " " + F("PatientSurname") + ", "
            + F("EncounterCode") + "/" + F("EncounterRegistryNumber") + " " + F("ContractName") + "\n<table><row><cell>Item</cell></row>"
            + "<row><cell>" + F("!Items!Name!*!") + "</cell></row><row><cell>End</cell></row></table></body>"
            + "<shape>" + F("DepartmentName") + "</shape></document>";

        private static Entity Person(string givenName, string addressUse)
        {
            return new Entity
            {
                EntityTypeIdentifier = "HL7-RIM-V3-Person", GivenName = givenName, FamilyName = "Horvat",
                Addresses = { new Address { Use = addressUse, City = "Split" } }, Telecoms = { new Telecom { Use = "H", Phone = "021 123" } },
            };
        }

        private static Entity Company(string name)
        {
            return new Entity { EntityTypeIdentifier = "HL7-RIM-V3-Organization", Name = name, Addresses = { new Address { Use = "PUB" } } };
        }

        private static II Id(string root, string extension)
        {
            return new II { root = root, extension = extension };
        }

        private static DataSet Items(string table, params string[] names)
        {
            DataSet dataSet = new DataSet();
            dataSet.Tables.Add(table).Columns.Add("Name");
            foreach (string name in names)
                dataSet.Tables[table].Rows.Add(name);
            return dataSet;
        }

        private static DMContext Context()
        {
            DMContext context = new DMContext
            {
                Encounter = new Encounter
                {
                    code = new CV { code = "AMB" },
                    id = { Id("IDM", "E-17"), Id("RegNo", "R-5") },
                    reference = { new Reference { contract = new Contract { name = new Name { text = "Basic cover" } } } },
                },
                RecordTarget = Person("Ana", "H"),
                Attender = Person("Ivo", "WP"),
                HealthcareFacility = Company("Cardiology"),
                RootOrganization = Company("General Hospital"),
                Other = Items("Items", "Apple", "Pear", "Plum"),
            };
            context.IdMapping["DOC"] = new ArrayList { "DOC", "1.2.3" };
            return context;
        }

        private static WordDocumentViewer Viewer(string template, DMContext context, IFile file = null)
        {
            WordDocumentViewer viewer = new WordDocumentViewer();
            viewer.Initialize(new Template { Name = "Letter", Data = Encoding.UTF8.GetBytes(template ?? "") }, file, context);
            return viewer;
        }

        private static IFile LetterFile(WordDocumentViewer viewer)
        {
            return viewer.CreateFile(Encoding.UTF8.GetBytes(Letter), "letter.doc");
        }

        /// <summary>
        /// Closes the newest open document as Word's user would and waits for the plug-in to report.
        /// </summary>
        private static T CloseAndWait<T>(Action<Action<T>> subscribe)
        {
            T reported = default(T);
            ManualResetEventSlim done = new ManualResetEventSlim();
            subscribe(value => { reported = value; done.Set(); });
            object saveChanges = false, missing = Type.Missing;
            ApplicationClass.OpenDocuments.Last().Close(ref saveChanges, ref missing, ref missing);
            Assert.True(done.Wait(10000), "no Discarded event");
            return reported;
        }

        private static string Printed(System.Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private static XElement Saved(byte[] data)
        {
            return XElement.Parse(Encoding.UTF8.GetString(data));
        }

        private static XElement CreateNew(string template, DMContext context)
        {
            return Saved(File.ReadAllBytes(Viewer(template, context).CreateNew()));
        }

        private static string Result(XElement document, string name)
        {
            return document.Descendants("field").First(f => ((string)f.Attribute("code")).Contains(" " + name + " ")).Value;
        }

        private static string[] Rows(XElement document)
        {
            return document.Descendants("row").Select(r => r.Value).ToArray();
        }

        [Fact]
        public void NewMergesContextAndDataSetAndReportsTheMergedFileOnClose()
        {
            WordDocumentViewer viewer = Viewer(Letter, Context());
            string shown = Printed(viewer.New);
            Assert.Contains("Dear Ana Horvat, E-17/R-5 Basic cover", shown);

            Assert.True(CloseAndWait<bool>(report => viewer.ViewerDiscarded += (s, e) => report(e.Modified)));
            XElement merged = Saved(viewer.GetFile().Data);
            Assert.Equal("Ana", Result(merged, "PatientName"));
            Assert.Equal("Cardiology", Result(merged, "DepartmentName"));
            Assert.Equal(new[] { "Item", "Apple", "Pear", "Plum", "End" }, Rows(merged));
            Assert.Equal("Letter", viewer.GetFile().Name);
        }

        [Fact]
        public void CreateNewMergesWithoutShowingAndReturnsTheSavedFile()
        {
            int open = ApplicationClass.OpenDocuments.Count;
            string path = Viewer(Letter, Context()).CreateNew();
            XElement merged = Saved(File.ReadAllBytes(path));
            Assert.Equal("Horvat", Result(merged, "PatientSurname"));
            Assert.Equal("Pear", Result(merged, "!Items!Name!1!"));
            Assert.Equal(open, ApplicationClass.OpenDocuments.Count);
        }

        [Fact]
        public void OpenReportsWhetherTheUserChangedTheFile()
        {
            WordDocumentViewer viewer = new WordDocumentViewer();
            IFile file = LetterFile(viewer);
            byte[] original = file.Data;
            viewer.Initialize(null, file, Context());

            viewer.Open();
            Assert.False(CloseAndWait<bool>(report => viewer.ViewerDiscarded += (s, e) => report(e.Modified)));
            Assert.Equal(original, viewer.GetFile().Data);

            viewer.Open();
            ApplicationClass.OpenDocuments.Last().Fields.Cast<Field>().First().Result.Text = "Maja";
            Assert.True(CloseAndWait<bool>(report => viewer.ViewerDiscarded += (s, e) => report(e.Modified)));
            Assert.Equal("Maja", Result(Saved(viewer.GetFile().Data), "PatientName"));
        }

        [Fact]
        public void PreviewShowsAnHtmlCopyInTheBrowser()
        {
            WordDocumentViewer viewer = new WordDocumentViewer();
            viewer.Initialize(null, LetterFile(viewer), Context());
            DateTime started = DateTime.UtcNow.AddSeconds(-1);
            Control preview = (Control)viewer.Preview;
            Assert.IsType<WebBrowser>(preview.Controls[0]);
            string html = File.ReadAllText(Directory.GetFiles(Path.GetTempPath(), "*.html").Single(f => File.GetLastWriteTimeUtc(f) > started));
            Assert.Contains("<td>«!Items!Name!*!»</td>", html);
            Assert.Contains("<div>«DepartmentName»</div>", html);
        }

        [Fact]
        public void PrintPrintsTheCopiesAskedForAndOneForNone()
        {
            WordDocumentViewer viewer = new WordDocumentViewer();
            viewer.Initialize(null, LetterFile(viewer), Context());
            Assert.Single(Printed(() => viewer.Print(0)).Split('\n'), line => line.Contains("Printer, copy 1 of 1"));
            Assert.Contains("Printer, copy 3 of 3", Printed(() => viewer.Print(3)));
        }

        [Fact]
        public void ShowPrintPreviewShowsThePreviewAndReportsOnClose()
        {
            WordDocumentViewer viewer = new WordDocumentViewer();
            viewer.Initialize(null, LetterFile(viewer), Context());
            Assert.Contains("Print preview", Printed(viewer.ShowPrintPreview));
            Assert.False(CloseAndWait<bool>(report => viewer.ViewerDiscarded += (s, e) => report(e.Modified)));
        }

        [Fact]
        public void ViewerMakesCorrespondenceFilesFromItsTemplate()
        {
            Guid templateId = Guid.NewGuid();
            WordDocumentViewer viewer = new WordDocumentViewer();
            viewer.Initialize(new Template { Id = templateId, Name = "Letter" }, null, Context());

            Assert.True(viewer.CanHandleFile(new DocumentFile { FormatCode = "WORD", Name = "x" }));
            Assert.True(viewer.CanHandleFile(new DocumentFile { Name = "A.DOC" }));
            Assert.False(viewer.CanHandleFile(new DocumentFile { Name = "a.docx" }));

            IFile file = viewer.CreateFile(new byte[] { 1 }, "");
            Assert.Equal("Letter", file.Name);
            Assert.Equal(templateId, file.TemplateId);
            Assert.Equal("CORRESPONDENCE", file.ClassCode);
            Assert.Equal("WORD", file.FormatCode);
            CV typeCode = (CV)file.Properties["typeCode"];
            Assert.Equal("11488-4 LOINC", typeCode.code + " " + typeCode.codeSystemName);
            IFile clone = viewer.Clone(file, "copy.doc");
            Assert.Equal("copy.doc", clone.Name);
            Assert.Equal(file.Data, clone.Data);

            Assert.Equal("WORD", viewer.PluginName);
            Assert.Equal("Word document", viewer.DisplayName);
            Assert.Equal(32, viewer.GetIcon(file).Width);
            Assert.Equal("*.doc *.dot", viewer.FilterPattern + " " + viewer.TemplateFilterPattern);
        }

        [Fact]
        public void DesignerNewMakesATemplateOfTheMergeFieldsAndCdaDsTables()
        {
            WordFormDesigner designer = new WordFormDesigner();
            string cdaDsTemplate = Path.Combine(Path.GetDirectoryName(typeof(WordFormDesigner).Assembly.Location), "CdaDsTemplate.xml");
            File.WriteAllText(cdaDsTemplate, "<CdaDsTemplate><Table name=\"Items\"><Field name=\"Name\"/></Table></CdaDsTemplate>");
            try
            {
                designer.Initialize(null, Context());
                designer.New();
            }
            finally
            {
                File.Delete(cdaDsTemplate);
            }
            string closed = Printed(() => Assert.True(CloseAndWait<bool>(report => designer.DesignerDiscarded += (s, e) => report(e.Changed))));
            Assert.Contains("--- Word quits ---", closed);

            ITemplate template = designer.GetTemplate();
            Assert.Equal("WORDTEMPLATE", template.ClassCode);
            string[] codes = Saved(template.Data).Descendants("field").Select(f => (string)f.Attribute("code")).ToArray();
            Assert.Equal(new DocumentData().Data.Count + 2, codes.Length);
            Assert.Contains(" MERGEFIELD PatientName \\* MERGEFORMAT ", codes);
            Assert.Contains(" MERGEFIELD !Items!Name!*! \\* MERGEFORMAT ", codes);
            Assert.Equal(" CREATEDATE \\* MERGEFORMAT ", codes[0]);
        }

        [Fact]
        public void DesignerEditReportsAnUnchangedTemplate()
        {
            WordFormDesigner designer = new WordFormDesigner();
            designer.Initialize(designer.CreateTemplate(Encoding.UTF8.GetBytes(Letter), "letter.dot"), Context());
            designer.Edit();
            Assert.False(CloseAndWait<bool>(report => designer.DesignerDiscarded += (s, e) => report(e.Changed)));
        }

        [Fact]
        public void DesignerCreatesCorrespondenceTemplates()
        {
            WordFormDesigner designer = new WordFormDesigner();
            ITemplate template = designer.CreateTemplate(new byte[] { 1 }, "letter.dot");
            Assert.Equal("WORDTEMPLATE TEMPLATE application/msword CORRESPONDENCE letter.dot",
                string.Join(" ", template.ClassCode, template.ItemType, template.MimeType, template.DocumentType, template.Name));
            Assert.Equal("CORRESPONDENCE", ((CV)template.Properties["typeCode"]).code);
            Assert.Equal("notSpecified", ((System.Collections.Generic.List<CV>)template.Properties["sections"]).Single().code);
            Assert.Equal("WORD", ((CV)template.Properties["templateUse"]).code);
            Assert.Equal("Word template", designer.DisplayName);
            Assert.Equal(32, designer.GetIcon(template).Width);
        }

        [Fact]
        public void NewNeedsTheDocCounterMapped()
        {
            DMContext context = Context();
            context.IdMapping["DOC"] = new ArrayList { "DOC" };
            Exception error = Assert.Throws<Exception>(() => Viewer(Letter, context).New());
            Assert.Equal("No ID mapping is set for the counter DOC", error.Message);
        }

        [Fact]
        public void WithoutAnEncounterOnlyAPersonRecordTargetIsMerged()
        {
            DMContext context = Context();
            context.Encounter = null;
            XElement merged = CreateNew(Letter, context);
            Assert.Equal("Ana", Result(merged, "PatientName"));
            Assert.Equal("", Result(merged, "EncounterCode"));

            context.RecordTarget = Company("Insurer");
            Assert.Equal("«PatientName»", Result(CreateNew(Letter, context), "PatientName"));
        }

        [Fact]
        public void EncounterIdsAreTakenByRootAndClass()
        {
            Encounter encounter = new Encounter
            {
                code = new CV { code = "IMP" },
                id = { Id("IDM", ""), Id("IDM", "E-2"), Id("IDM", "E-3"), Id("RegNo", "R-1"), Id("IMP_FO", ""), Id("IMP_FO", "F-3") },
            };
            DocumentData data = new DocumentData();
            data.SetEncounterCode(encounter);
            data.SetEncounterRegNo(encounter);
            Assert.Equal("E-2 F-3", data.Data["EncounterCode"] + " " + data.Data["EncounterRegistryNumber"]);

            encounter.code.code = "AMB";
            data.SetEncounterRegNo(encounter);
            Assert.Equal("R-1", data.Data["EncounterRegistryNumber"]);

            encounter.code.code = "EMER";
            data = new DocumentData();
            data.SetEncounterRegNo(encounter);
            Assert.Equal("", data.Data["EncounterRegistryNumber"]);
        }

        [Fact]
        public void ContractNameIsClearedWhenTheEncounterHasNone()
        {
            Encounter encounter = Context().Encounter;
            DocumentData data = new DocumentData();
            data.SetContractName(encounter);
            Assert.Equal("Basic cover", data.Data["ContractName"]);

            encounter.reference[0].contract.name = null;
            data.SetContractName(encounter);
            Assert.Equal("", data.Data["ContractName"]);
        }

        [Fact]
        public void AnEmptyOrUnknownTableLeavesTheTemplateRowBlank()
        {
            DMContext context = Context();
            context.Other = Items("Items");
            Assert.Equal(new[] { "Item", "", "End" }, Rows(CreateNew(Letter, context)));
            context.Other = Items("Other", "Apple");
            Assert.Equal(new[] { "Item", "", "End" }, Rows(CreateNew(Letter, context)));
        }

        [Fact]
        public void ANumberedTableFieldPastTheLastRowIsBlank()
        {
            string template = "<document><body>" + F("!Items!Name!1!") + "," + F("!Items!Name!5!") + "</body></document>";
            XElement merged = CreateNew(template, Context());
            Assert.Equal("Pear", Result(merged, "!Items!Name!1!"));
            Assert.Equal("", Result(merged, "!Items!Name!5!"));
        }
    }
}
