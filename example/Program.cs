// Example host: does the host program's part for one job of the Word plug-ins, started from the
// command line, and plays Word's user where a job shows Word.
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Office.Interop.Word;
using MinoTia.DocumentManagement;
using MinoTia.DocumentManagement.Designers;
using MinoTia.DocumentManagement.Viewers;
using MinoTia.Plugins;

namespace Example
{
    internal static class Program
    {
        private static readonly ManualResetEvent Discarded = new ManualResetEvent(false);
        private static bool _changed;

        [STAThread]
        private static int Main(string[] args)
        {
            string job = args.Length > 0 ? args[0] : "";
            WordDocumentViewer viewer = new WordDocumentViewer();
            viewer.ViewerDiscarded += (sender, e) => Report(e.Modified);
            switch (job)
            {
                case "design":
                case "edit":
                    WordFormDesigner designer = new WordFormDesigner();
                    designer.DesignerDiscarded += (sender, e) => Report(e.Changed);
                    designer.Initialize(job == "edit" ? designer.CreateTemplate(File.ReadAllBytes(args[1]), Path.GetFileName(args[1])) : null, Context(null, null));
                    if (job == "edit")
                        designer.Edit();
                    else
                        designer.New();
                    CloseAsWordUser();
                    File.WriteAllBytes(args.Last(), designer.GetTemplate().Data);
                    Console.WriteLine("changed: {0}", _changed);
                    return 0;
                case "new":
                    viewer.Initialize(Template(args[1]), null, Context(args[2], args.Length > 4 ? args[4] : null));
                    viewer.New();
                    CloseAsWordUser();
                    WriteFile(viewer, args[3]);
                    return 0;
                case "create":
                    viewer.Initialize(Template(args[1]), null, Context(args[2], args.Length > 3 ? args[3] : null));
                    Console.WriteLine(viewer.CreateNew());
                    return 0;
                case "open":
                case "printpreview":
                case "preview":
                case "print":
                    viewer.Initialize(null, viewer.CreateFile(File.ReadAllBytes(args[1]), Path.GetFileName(args[1])), Context(null, null));
                    break;
                default:
                    Console.Error.WriteLine("usage: Example design OUT | edit TEMPLATE OUT | new TEMPLATE CONTEXT OUT [DATASET]"
                        + " | create TEMPLATE CONTEXT [DATASET] | open FILE OUT | printpreview FILE OUT | preview FILE | print FILE COPIES");
                    return 2;
            }

            if (job == "print")
            {
                viewer.Print(int.Parse(args[2]));
            }
            else if (job == "preview")
            {
                Form form = new Form { Text = "Preview of " + args[1] };
                form.Controls.Add((Control)viewer.Preview);
                form.Show();
                System.Windows.Forms.Application.DoEvents();
                Console.WriteLine("The preview is shown; press Enter to close it.");
                Console.ReadLine();
                form.Close();
            }
            else
            {
                if (job == "open")
                    viewer.Open();
                else
                    viewer.ShowPrintPreview();
                CloseAsWordUser();
                WriteFile(viewer, args[2]);
            }
            return 0;
        }

        private static ITemplate Template(string path)
        {
            return new Template { Name = Path.GetFileNameWithoutExtension(path), Data = File.ReadAllBytes(path) };
        }

        /// <summary>
        /// Reads the context with XmlSerializer and the DataSet with ReadXml, and maps the DOC
        /// counter as the host's configuration does.
        /// </summary>
        private static DMContext Context(string contextPath, string dataSetPath)
        {
            DMContext context = new DMContext();
            if (contextPath != null)
                using (StreamReader reader = new StreamReader(contextPath))
                    context = (DMContext)new XmlSerializer(typeof(DMContext)).Deserialize(reader);
            if (dataSetPath != null)
            {
                context.Other = new DataSet();
                context.Other.ReadXml(dataSetPath);
            }
            context.IdMapping["DOC"] = new ArrayList { "DOC", "DOC-ROOT" };
            return context;
        }

        private static void Report(bool changed)
        {
            _changed = changed;
            Discarded.Set();
        }

        /// <summary>
        /// Waits for Enter (or the end of input), closes the shown document as Word's user would,
        /// then waits for the plug-in to report.
        /// </summary>
        private static void CloseAsWordUser()
        {
            Console.WriteLine("Word is open; press Enter to close the document.");
            Console.ReadLine();
            object saveChanges = false, missing = Type.Missing;
            ApplicationClass.OpenDocuments.Last().Close(ref saveChanges, ref missing, ref missing);
            Discarded.WaitOne();
        }

        private static void WriteFile(WordDocumentViewer viewer, string path)
        {
            File.WriteAllBytes(path, viewer.GetFile().Data);
            Console.WriteLine("modified: {0}, name: {1}", _changed, viewer.GetFile().Name);
        }
    }
}
