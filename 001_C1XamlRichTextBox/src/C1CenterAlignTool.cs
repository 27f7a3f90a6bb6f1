/*
 * Toggle tool for centered text: it reads and writes the range's TextAlignment, counts as checked
 * only when every edit range is Center, and a click on a checked tool resets alignment to Left.
 */
using C1.Xaml.RichTextBox.Documents;

namespace C1.Xaml.RichTextBox
{
    public class C1CenterAlignTool : C1ApplicationBarToggleButton<C1TextAlignment?>
    {
        public C1CenterAlignTool() : base() { }

        protected override void SetValue(C1.Xaml.RichTextBox.Documents.C1TextRange range, C1TextAlignment? value)
        {
            range.TextAlignment = value;
        }

        protected override C1TextAlignment? GetValue(C1.Xaml.RichTextBox.Documents.C1TextRange range)
        {
            return range.TextAlignment;
        }

        protected override C1TextAlignment? CheckedValue
        {
            get { return C1TextAlignment.Center; }
        }

        protected override C1TextAlignment? UnCheckedValue
        {
            get { return C1TextAlignment.Left; }
        }
    }
}
