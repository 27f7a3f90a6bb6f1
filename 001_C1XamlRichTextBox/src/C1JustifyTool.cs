/*
 * Toggle tool for justified text: it reads and writes the range's TextAlignment, counts as checked
 * only when every edit range is Justify, and a click on a checked tool resets alignment to Left.
 */
using C1.Xaml.RichTextBox.Documents;

namespace C1.Xaml.RichTextBox
{
    public class C1JustifyTool : C1ApplicationBarToggleButton<C1TextAlignment?>
    {
        public C1JustifyTool() : base() { }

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
            get { return C1TextAlignment.Justify; }
        }

        protected override C1TextAlignment? UnCheckedValue
        {
            get { return C1TextAlignment.Left; }
        }
    }
}
