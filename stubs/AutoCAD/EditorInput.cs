// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.EditorInput): see README.md. It is not
// AutoCAD: the command line is the console.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// Only three statuses here, unlike AutoCAD's PromptStatus, which also has None, Keyword and
    /// others; this stub never returns those.
    /// </summary>
    public enum PromptStatus { OK, Cancel, Error }

    public sealed class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "\nSelect objects: ";
    }

    public sealed class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public sealed class SelectionSet : IEnumerable
    {
        private readonly List<SelectedObject> _items;
        internal SelectionSet(IEnumerable<ObjectId> ids) { _items = ids.Select(id => new SelectedObject(id)).ToList(); }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public sealed class Editor
    {
        private readonly Database _db;
        internal Editor(Database db) { _db = db; }

        public void WriteMessage(string message) => Console.Write(message);

        /// <summary>Prints the prompt and reads one line: ALL selects model space, handles
        /// select those entities; an empty line (Enter) selects nothing and the end of input
        /// (Escape) cancels.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            Console.Write(options.MessageForAdding);
            var line = Console.In.ReadLine()?.Trim();
            if (line == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
            var handles = line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            var ids = _db.ModelSpace.Entities
                .Where(e => line.Equals("ALL", StringComparison.OrdinalIgnoreCase)
                    || handles.Contains(e.Handle.ToString(), StringComparer.OrdinalIgnoreCase))
                .Select(e => e.ObjectId).ToList();
            return ids.Count == 0
                ? new PromptSelectionResult(PromptStatus.Error, null)
                : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }
    }
}
