namespace C1.Xaml.RichTextBox
{
    public class C1DecreaseFontSizeTool : C1ButtonTool
    {
        public C1DecreaseFontSizeTool() : base() { }

        protected override void Do(Documents.C1TextRange range)
        {
            // Subtracts 2 from the range's font size, for example 12 becomes 10. No lower bound is
            // applied here.
            range.FontSize -= 2;
        }
    }
}
