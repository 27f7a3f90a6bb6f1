/*
 * Toggle tool for bold: it reads and writes the range's FontWeight, counts as checked only when
 * every edit range is Bold, and a click on a checked tool writes Normal.
 */
using Windows.UI.Text;

namespace C1.Xaml.RichTextBox
{
    public class C1BoldTool : C1ApplicationBarToggleButton<FontWeight?>
    {
        public C1BoldTool()
            : base()
        {
        }

        protected override void SetValue(C1.Xaml.RichTextBox.Documents.C1TextRange range, FontWeight? value)
        {
            range.FontWeight = value;
        }

        protected override FontWeight? GetValue(C1.Xaml.RichTextBox.Documents.C1TextRange range)
        {
            return range.FontWeight;
        }

        protected override FontWeight? CheckedValue
        {
            get { return FontWeights.Bold; }
        }

        protected override FontWeight? UnCheckedValue
        {
            get { return FontWeights.Normal; }
        }
    }
}
