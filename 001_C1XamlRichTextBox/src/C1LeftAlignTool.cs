/*
 * Toggle tool for left alignment: it reads and writes the range's TextAlignment, counts as checked
 * only when every edit range is Left, and a click while unchecked sets Left on every edit range.
 */
using C1.Xaml.RichTextBox.Documents;

namespace C1.Xaml.RichTextBox
{
    public class C1LeftAlignTool : C1ApplicationBarToggleButton<C1TextAlignment?>
    {
        public C1LeftAlignTool()
            : base()
        {
        }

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
            get { return C1TextAlignment.Left; }
        }

        protected override C1TextAlignment? UnCheckedValue
        {
            get { return C1TextAlignment.Center; }
        }
    }
}
