/*
 * Builds a two-paragraph box with its first five characters selected and hands it to eleven
 * toolbar tools. Each tool is pressed once through its automation peer, then undo is pressed twice
 * and redo once. After every press it prints the tool's own state and the selection's formatting.
 */
using System;
using System.Linq;
using C1.Xaml.RichTextBox;
using Windows.UI.Xaml.Automation.Peers;
using Windows.UI.Xaml.Controls;

// Drives every toolbar tool on a box with two paragraphs and prints what each press did.
static class Example
{
    static void Main()
    {
        var box = new C1RichTextBox { Text = "Hello rich text\nSecond paragraph" };
        box.Select(0, 5);

        // The order matters: the undo and redo presses after the loop pick tools by index 9 and
        // 10.
        var tools = new Button[]
        {
            new C1BoldTool(), new C1ItalicTool(), new C1UnderlineTool(),
            new C1LeftAlignTool(), new C1CenterAlignTool(), new C1RightAlignTool(), new C1JustifyTool(),
            new C1IncreaseFontSizeTool(), new C1DecreaseFontSizeTool(), new C1UndoTool(), new C1RedoTool(),
        };
        // The array is typed as Button, which has no RichTextBox property, so the box is set
        // through each tool's runtime type; a tool without that property would throw here.
        foreach (var tool in tools)
            tool.GetType().GetProperty("RichTextBox").SetValue(tool, box);

        // Every tool once, then Undo twice and Redo once.
        foreach (var tool in tools.Concat(new[] { tools[9], tools[9], tools[10] }))
        {
            new ButtonAutomationPeer(tool).Invoke();
            var isChecked = tool.GetType().GetProperty("IsChecked");
            // Tools that have an IsChecked property report it; the rest report IsEnabled.
            var state = isChecked != null ? "IsChecked=" + isChecked.GetValue(tool) : "IsEnabled=" + tool.IsEnabled;
            var s = box.Selection;
            // A null FontWeight means the selected characters differ and is printed as mixed; a
            // null TextDecorations is printed as none.
            Console.WriteLine("{0,-24} {1,-16} weight={2} style={3} decorations={4} size={5} alignment={6}",
                tool.GetType().Name, state, s.FontWeight.HasValue ? s.FontWeight.Value.Weight.ToString() : "mixed",
                s.FontStyle, s.TextDecorations == null ? "none" : string.Join("+", s.TextDecorations), s.FontSize, s.TextAlignment);
        }
    }
}
