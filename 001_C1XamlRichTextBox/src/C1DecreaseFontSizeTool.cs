namespace C1.Xaml.RichTextBox
{
    public class C1DecreaseFontSizeTool : C1ButtonTool
    {
        public C1DecreaseFontSizeTool() : base() { }

        protected override void Do(Documents.C1TextRange range)
        {
            // Subtracts 2 from the range's font size, for example 12 becomes 10. A size of 2 or
            // less is kept, since a font size must stay above 0.
            if (range.FontSize > 2)
                range.FontSize -= 2;
        }
    }
}
