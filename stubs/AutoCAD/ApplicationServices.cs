// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.ApplicationServices): see README.md. It is
// not AutoCAD: one drawing is open at a time and dialogs are plain WinForms modal dialogs.
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static DialogResult ShowModalDialog(Form formToShow) => formToShow.ShowDialog();
    }

    public sealed class DocumentCollection
    {
        public Document MdiActiveDocument { get; private set; }

        /// <summary>Reads the drawing and makes it the active document and working database.</summary>
        public Document Open(string fileName)
        {
            var db = new Database(false, true);
            db.ReadDwgFile(fileName, FileOpenMode.OpenForReadAndAllShare, false, null);
            HostApplicationServices.WorkingDatabase = db;
            return MdiActiveDocument = new Document(db);
        }
    }

    public sealed class Document
    {
        internal Document(Database db) { Database = db; Editor = new Editor(db); }
        public Database Database { get; }
        public Editor Editor { get; }
    }
}
