/*
 * Toggle tool for underline, where the value is a decoration collection rather than a single
 * value. Checked means underline is present, and unchecked is null. SetValue adds or removes only
 * the underline entry and keeps other decorations. Update is overridden to test for the underline
 * entry instead of comparing whole collections.
 */
using System.Collections.Generic;
using C1.Xaml.RichTextBox.Documents;
using System.Linq;

namespace C1.Xaml.RichTextBox
{
    public class C1UnderlineTool : C1ApplicationBarToggleButton<C1TextDecorationCollection>
    {

        public C1UnderlineTool()
            : base()
        {
        }

        protected override void SetValue(C1.Xaml.RichTextBox.Documents.C1TextRange range, C1TextDecorationCollection value)
        {
            // Most paths build a fresh collection rather than editing the range's own one, and the
            // result is assigned once at the end.
            var decorations = new C1TextDecorationCollection();
            if (value == null)
            {
                foreach (var d in range.TextDecorations)
                {
                    decorations.Add(d);
                }
                // For example, Underline plus one other decoration leaves only the other.
                // Underline alone leaves an empty collection, which becomes null.
                decorations.Remove(C1.Xaml.RichTextBox.Documents.C1TextDecorations.Underline[0]);
                if (decorations.Count == 0)
                    decorations = null;
            }
            else
            {
                // Adds underline only if it is absent. If it is already present, the range keeps
                // its decorations.
                if (range.TextDecorations == null)
                    decorations.Add(value[0]);
                else if (!range.TextDecorations.Contains(value[0]))
                {
                    foreach (var d in range.TextDecorations)
                    {
                        decorations.Add(d);
                    }
                    decorations.Add(value[0]);
                }
                else
                    decorations = range.TextDecorations;
            }
            range.TextDecorations = decorations;
        }

        protected override C1TextDecorationCollection GetValue(C1.Xaml.RichTextBox.Documents.C1TextRange range)
        {
            return range.TextDecorations;
        }

        protected override C1TextDecorationCollection CheckedValue
        {
            get { return C1TextDecorations.Underline; }
        }

        protected override C1TextDecorationCollection UnCheckedValue
        {
            get { return null; }
        }

        public override void Update()
        {
            if (this.RichTextBox != null)
            {
                // The tool is checked only when every edit range has a non-null collection that
                // contains the first entry of C1TextDecorations.Underline. Any range with null
                // decorations makes it false.
                this.IsChecked = this.RichTextBox.EditRanges.All(r => GetValue(r) != null && GetValue(r).ToList().Contains(CheckedValue[0]));
            }
        }
    }
}
