// Stand-in for the rich text box control that the tools of 001_C1XamlRichTextBox drive: a small
// working replacement that keeps formatting per character and alignment per paragraph.
using System;
using System.Collections.Generic;
using System.Linq;
using C1.Xaml.RichTextBox.Documents;
using Windows.UI.Text;
using Windows.UI.Xaml.Controls;

namespace C1.Xaml
{
    public class PropertyChangedEventArgs<T> : EventArgs
    {
    }
}

namespace C1.Xaml.RichTextBox
{
    public enum TextViewMode
    {
        Draft,
        Print,
    }

    public class C1RichTextBox : Control
    {
        internal struct CharFormat
        {
            public FontWeight Weight;
            public FontStyle Style;
            public double Size;
            public C1TextDecoration[] Decorations;
        }

        // The formatting of the whole document, as the history keeps it.
        internal sealed class State
        {
            public CharFormat[] Chars;
            public C1TextAlignment[] Paragraphs;
        }

        internal const double DefaultFontSize = 14;

        private string _text;
        private C1TextRange _selection;

        public C1RichTextBox()
        {
            DocumentHistory = new DocumentHistory(this);
            Text = string.Empty;
        }

        public event EventHandler<C1TextChangedEventArgs> TextChanged;
        public event EventHandler SelectionChanged;
        public event EventHandler DocumentChanged;
        public event EventHandler<PropertyChangedEventArgs<TextViewMode>> ViewModeChanged;

        internal State Document { get; private set; }

        public DocumentHistory DocumentHistory { get; private set; }

        // Setting the text starts a new document: plain formatting, left-aligned paragraphs and no history.
        public string Text
        {
            get { return _text; }
            set
            {
                _text = value ?? string.Empty;
                var plain = new CharFormat { Weight = FontWeights.Normal, Style = FontStyle.Normal, Size = DefaultFontSize, Decorations = new C1TextDecoration[0] };
                Document = new State
                {
                    Chars = Enumerable.Repeat(plain, _text.Length).ToArray(),
                    Paragraphs = new C1TextAlignment[_text.Count(c => c == '\n') + 1],
                };
                DocumentHistory.Clear();
                _selection = new C1TextRange(this, 0, 0);
                var changed = DocumentChanged;
                if (changed != null)
                    changed(this, EventArgs.Empty);
            }
        }

        public C1TextRange Selection
        {
            get { return _selection; }
            set
            {
                _selection = value;
                var changed = SelectionChanged;
                if (changed != null)
                    changed(this, EventArgs.Empty);
            }
        }

        public IEnumerable<C1TextRange> EditRanges
        {
            get { return Selection.EditRanges; }
        }

        public void Select(int start, int length)
        {
            Selection = new C1TextRange(this, start, length);
        }

        // The paragraph that holds the character at the index.
        internal int ParagraphOf(int index)
        {
            return _text.Take(index).Count(c => c == '\n');
        }

        // Makes one edit and records it in the history.
        internal void Edit(Action<State> edit)
        {
            var before = Document;
            var after = new State { Chars = (CharFormat[])before.Chars.Clone(), Paragraphs = (C1TextAlignment[])before.Paragraphs.Clone() };
            edit(after);
            DocumentHistory.Record(before, after);
            Restore(after);
        }

        internal void Restore(State state)
        {
            Document = state;
            var changed = TextChanged;
            if (changed != null)
                changed(this, new C1TextChangedEventArgs());
        }
    }
}

namespace C1.Xaml.RichTextBox.Documents
{
    public enum C1TextAlignment
    {
        Left,
        Center,
        Right,
        Justify,
    }

    public class C1TextChangedEventArgs : EventArgs
    {
    }

    public sealed class C1TextDecoration
    {
        private readonly string _name;

        internal C1TextDecoration(string name)
        {
            _name = name;
        }

        public override string ToString()
        {
            return _name;
        }
    }

    public class C1TextDecorationCollection : System.Collections.ObjectModel.Collection<C1TextDecoration>
    {
    }

    public static class C1TextDecorations
    {
        private static readonly C1TextDecoration _underline = new C1TextDecoration("Underline");
        private static readonly C1TextDecoration _strikethrough = new C1TextDecoration("Strikethrough");

        public static C1TextDecorationCollection Underline
        {
            get { return new C1TextDecorationCollection { _underline }; }
        }

        public static C1TextDecorationCollection Strikethrough
        {
            get { return new C1TextDecorationCollection { _strikethrough }; }
        }
    }

    public class C1TextRange
    {
        private readonly C1RichTextBox _box;
        private readonly int _start;
        private readonly int _length;

        internal C1TextRange(C1RichTextBox box, int start, int length)
        {
            _box = box;
            _start = start;
            _length = length;
        }

        public IEnumerable<C1TextRange> EditRanges
        {
            get { return new[] { this }; }
        }

        // Formatting is kept per character, so there are no runs to split at the ends of the range.
        public void TrimRuns()
        {
        }

        public FontWeight? FontWeight
        {
            get { return Shared(Chars.Select(i => (FontWeight?)_box.Document.Chars[i].Weight)); }
            set { EditChars((ref C1RichTextBox.CharFormat c) => c.Weight = value.Value); }
        }

        public FontStyle? FontStyle
        {
            get { return Shared(Chars.Select(i => (FontStyle?)_box.Document.Chars[i].Style)); }
            set { EditChars((ref C1RichTextBox.CharFormat c) => c.Style = value.Value); }
        }

        public double FontSize
        {
            get { return Chars.Select(i => _box.Document.Chars[i].Size).DefaultIfEmpty(C1RichTextBox.DefaultFontSize).First(); }
            set { EditChars((ref C1RichTextBox.CharFormat c) => c.Size = value); }
        }

        public C1TextDecorationCollection TextDecorations
        {
            get
            {
                var sets = Chars.Select(i => _box.Document.Chars[i].Decorations).ToList();
                if (sets.Count == 0 || sets[0].Length == 0 || sets.Any(s => s.Length != sets[0].Length || s.Except(sets[0]).Any()))
                    return null;
                var decorations = new C1TextDecorationCollection();
                foreach (var d in sets[0])
                    decorations.Add(d);
                return decorations;
            }
            set
            {
                var decorations = value == null ? new C1TextDecoration[0] : value.Distinct().ToArray();
                EditChars((ref C1RichTextBox.CharFormat c) => c.Decorations = decorations);
            }
        }

        public C1TextAlignment? TextAlignment
        {
            get { return Shared(Paragraphs.Select(p => (C1TextAlignment?)_box.Document.Paragraphs[p])); }
            set { _box.Edit(state => { foreach (var p in Paragraphs) state.Paragraphs[p] = value.Value; }); }
        }

        private IEnumerable<int> Chars
        {
            get { return Enumerable.Range(_start, _length); }
        }

        // The paragraphs that the range covers; an empty range covers the one it stands in.
        private IEnumerable<int> Paragraphs
        {
            get
            {
                int first = _box.ParagraphOf(_start);
                return Enumerable.Range(first, _box.ParagraphOf(_start + Math.Max(_length - 1, 0)) - first + 1);
            }
        }

        private delegate void CharEdit(ref C1RichTextBox.CharFormat format);

        private void EditChars(CharEdit edit)
        {
            _box.Edit(state => { foreach (var i in Chars) edit(ref state.Chars[i]); });
        }

        // The value that every character or paragraph of the range shares, or null where it is mixed.
        private static T? Shared<T>(IEnumerable<T?> values) where T : struct
        {
            var all = values.Distinct().ToList();
            return all.Count == 1 ? all[0] : null;
        }
    }

    public class DocumentHistory
    {
        private sealed class Step
        {
            public C1RichTextBox.State Before;
            public C1RichTextBox.State After;
        }

        private readonly C1RichTextBox _box;
        private readonly Stack<Step> _undo = new Stack<Step>();
        private readonly Stack<Step> _redo = new Stack<Step>();
        private int _openGroups;
        private Step _group;

        internal DocumentHistory(C1RichTextBox box)
        {
            _box = box;
        }

        public event EventHandler HistoryChanged;

        public bool CanUndo
        {
            get { return _undo.Count > 0; }
        }

        public bool CanRedo
        {
            get { return _redo.Count > 0; }
        }

        public void Undo()
        {
            if (CanUndo)
                Replay(_undo, _redo, step => step.Before);
        }

        public void Redo()
        {
            if (CanRedo)
                Replay(_redo, _undo, step => step.After);
        }

        private void Replay(Stack<Step> from, Stack<Step> to, Func<Step, C1RichTextBox.State> state)
        {
            var step = from.Pop();
            to.Push(step);
            OnHistoryChanged();
            _box.Restore(state(step));
        }

        internal void Record(C1RichTextBox.State before, C1RichTextBox.State after)
        {
            if (_group == null)
            {
                Push(new Step { Before = before, After = after });
                return;
            }
            if (_group.Before == null)
                _group.Before = before;
            _group.After = after;
        }

        internal void OpenGroup()
        {
            if (_openGroups++ == 0)
                _group = new Step();
        }

        // A group in which nothing changed adds no step.
        internal void CloseGroup()
        {
            if (--_openGroups > 0)
                return;
            var step = _group;
            _group = null;
            if (step.Before != null)
                Push(step);
        }

        internal void Clear()
        {
            _undo.Clear();
            _redo.Clear();
        }

        private void Push(Step step)
        {
            _undo.Push(step);
            _redo.Clear();
            OnHistoryChanged();
        }

        private void OnHistoryChanged()
        {
            var changed = HistoryChanged;
            if (changed != null)
                changed(this, EventArgs.Empty);
        }
    }

    public sealed class DocumentHistoryGroup : IDisposable
    {
        private DocumentHistory _history;

        public DocumentHistoryGroup(DocumentHistory history)
        {
            _history = history;
            history.OpenGroup();
        }

        public void Dispose()
        {
            if (_history != null)
                _history.CloseGroup();
            _history = null;
        }
    }
}
