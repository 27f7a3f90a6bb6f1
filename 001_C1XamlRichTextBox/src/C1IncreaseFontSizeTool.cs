/*
 * Button that adds 2 to the selection's font size on each click, so 12 becomes 14.
 */
namespace C1.Xaml.RichTextBox
{
    public class C1IncreaseFontSizeTool : C1ButtonTool
    {
        public C1IncreaseFontSizeTool() : base() { }

        protected override void Do(Documents.C1TextRange range)
        {
            range.FontSize += 2;
        }
    }
}
