using AvaloniaEdit.Document;

namespace Velnoro.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>A bookmarked line in a document, as listed in the bookmarks panel.</summary>
    public sealed record BookmarkEntry(DocumentViewModel Doc, int Line, string Snippet)
    {
        public string DocName => Doc.DisplayName;

        public string Location => $"Ln {Line}";
    }

    /// <summary>Undo entry for a change of a document's line-ending name.</summary>
    private sealed class EolUndoOperation : IUndoableOperation
    {
        private DocumentViewModel _doc;
        private string _oldName;
        private string _newName;

        /// <summary>
        /// Both names are captured when the change is made, so Undo and Redo each restore a fixed
        /// value whatever EolName holds at that moment.
        /// </summary>
        public EolUndoOperation(DocumentViewModel doc, string oldName, string newName)
        {
            _doc = doc;
            _oldName = oldName;
            _newName = newName;
        }

        public void Undo() => _doc.EolName = _oldName;

        public void Redo() => _doc.EolName = _newName;
    }
}
