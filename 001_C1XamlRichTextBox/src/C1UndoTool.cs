using C1.Xaml.RichTextBox.Documents;
using System;
namespace C1.Xaml.RichTextBox
{
    /// <summary>
    /// Undo command, enabled only while the history allows undo.
    /// </summary>
    public class C1UndoTool : C1ButtonTool, IUpdateableTool
    {
        public C1UndoTool() : base() 
        {
            // No trimming, since undo restores history rather than editing the selection.
            this.TrimRuns = false;
        }
        private DocumentHistory _documentHistory;

        public void Update()
        {
            if (this.RichTextBox == null)
            {
                // With the box cleared, the history handler is detached and forgotten, so the old
                // history stops driving this button and a box set again is watched anew.
                if (_documentHistory != null)
                    _documentHistory.HistoryChanged -= OnHistoryChanged;
                _documentHistory = null;
                return;
            }

            // The subscription is moved when the box or its history instance changes, so exactly
            // one history is watched.
            if (_documentHistory != this.RichTextBox.DocumentHistory)
            {
                if (_documentHistory != null)
                    _documentHistory.HistoryChanged -= OnHistoryChanged;
                _documentHistory = this.RichTextBox.DocumentHistory;
                _documentHistory.HistoryChanged += OnHistoryChanged;
            }
            // Called from HistoryChanged as well, so the enabled state follows every history
            // change.
            this.IsEnabled = (this.RichTextBox.DocumentHistory.CanUndo);
        }

        private void OnHistoryChanged(object sender, EventArgs e)
        {
            Update();
        }

        protected override void Do(C1TextRange range)
        {
            this.RichTextBox.DocumentHistory.Undo();
        }
    }
}
