/*
 * Toggle tool for italics: it reads and writes the range's FontStyle, counts as checked only when
 * every edit range is Italic, and a click on a checked tool writes Normal.
 */
using Windows.UI.Text;

namespace C1.Xaml.RichTextBox
{
    public class C1ItalicTool : C1ApplicationBarToggleButton<FontStyle?>
    {
        public C1ItalicTool()
            : base()
        {
        }

        protected override void SetValue(C1.Xaml.RichTextBox.Documents.C1TextRange range, FontStyle? value)
        {
            range.FontStyle = value;
        }

        protected override FontStyle? GetValue(C1.Xaml.RichTextBox.Documents.C1TextRange range)
        {
            return range.FontStyle;
        }

        protected override FontStyle? CheckedValue
        {
            get { return FontStyle.Italic; }
        }

        protected override FontStyle? UnCheckedValue
        {
            get { return FontStyle.Normal; }
        }
    }
}
