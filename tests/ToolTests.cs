/*
 * Presses the rich-text toolbar tools through ButtonAutomationPeer and checks the box's selection
 * formatting and each tool's IsChecked or IsEnabled state. Every test gets a new box of two
 * paragraphs with "Hello" selected. Toggle tools take their state from the selection of the box
 * they are given, and undo and redo follow that box's DocumentHistory.
 */
using System;
using System.Linq;
using C1.Xaml.RichTextBox;
using C1.Xaml.RichTextBox.Documents;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation.Peers;
using Windows.UI.Xaml.Controls;
using Xunit;

public class ToolTests
{
    /// <summary>
    /// "Hello rich text" is 15 characters, so the newline is at index 15 and Select(3, 15) reaches
    /// into the second paragraph.
    /// </summary>
    private readonly C1RichTextBox _box = new C1RichTextBox { Text = "Hello rich text\nSecond paragraph" };

    public ToolTests()
    {
        _box.Select(0, 5);
    }

    private static void Press(Button tool)
    {
        // The peer raises Click only on an enabled tool, so a disabled tool does nothing when
        // pressed.
        new ButtonAutomationPeer(tool).Invoke();
    }

    [Fact]
    public void BoldShowsTheWholeSelectionAndOneClickIsOneUndoStep()
    {
        var bold = new C1BoldTool { RichTextBox = _box };
        // Bolding "lo r" first leaves "Hello" bold only in its last two letters.
        _box.Select(3, 4);
        Press(bold);
        Assert.True(bold.IsChecked);

        // A selection that is only partly bold shows unchecked, and a click makes all of it bold.
        _box.Select(0, 5);
        Assert.False(bold.IsChecked);
        Press(bold);
        Assert.True(bold.IsChecked);
        Assert.Equal(FontWeights.Bold, _box.Selection.FontWeight);

        // One Undo brings back the bold of all five letters, so the click went into the history as
        // one step.
        Press(bold);
        Assert.Equal(FontWeights.Normal, _box.Selection.FontWeight);
        _box.DocumentHistory.Undo();
        Assert.Equal(FontWeights.Bold, _box.Selection.FontWeight);
        Assert.True(bold.IsChecked);
    }

    [Fact]
    public void ItalicTogglesTheFontStyle()
    {
        var italic = new C1ItalicTool { RichTextBox = _box };
        Press(italic);
        Assert.True(italic.IsChecked);
        Assert.Equal(FontStyle.Italic, _box.Selection.FontStyle);
        Press(italic);
        Assert.False(italic.IsChecked);
        Assert.Equal(FontStyle.Normal, _box.Selection.FontStyle);
    }

    [Fact]
    public void UnderlineTogglesOnlyTheUnderlineAndKeepsStrikethrough()
    {
        _box.Selection.TextDecorations = C1TextDecorations.Strikethrough;
        var underline = new C1UnderlineTool { RichTextBox = _box };
        Assert.False(underline.IsChecked);

        Press(underline);
        Assert.True(underline.IsChecked);
        // Strikethrough and underline are both present.
        Assert.Equal(2, _box.Selection.TextDecorations.Count);

        Press(underline);
        Assert.False(underline.IsChecked);
        Assert.Equal(C1TextDecorations.Strikethrough.Single(), _box.Selection.TextDecorations.Single());

        // Underline applied where it is already present keeps the other decorations.
        Press(underline);
        // A press acts on IsChecked rather than on the selection: with it forced false, the next
        // press applies underline again, and the count stays 2 with no second underline.
        underline.IsChecked = false;
        Press(underline);
        Assert.Equal(2, _box.Selection.TextDecorations.Count);
    }

    [Fact]
    public void AlignmentToolsToggleBetweenTheirTwoAlignments()
    {
        _box.Select(3, 15);
        var left = new C1LeftAlignTool { RichTextBox = _box };
        // Every paragraph starts left-aligned, so the left tool shows checked; its press goes to
        // Center, the left tool's other alignment.
        Assert.True(left.IsChecked);
        Press(left);
        Assert.Equal(C1TextAlignment.Center, _box.Selection.TextAlignment);

        foreach (var (tool, alignment) in new (C1ApplicationBarToggleButton<C1TextAlignment?>, C1TextAlignment)[]
        {
            (new C1CenterAlignTool(), C1TextAlignment.Center),
            (new C1RightAlignTool(), C1TextAlignment.Right),
            (new C1JustifyTool(), C1TextAlignment.Justify),
        })
        {
            // Each tool starts from Left and toggles between its own alignment and Left.
            _box.Selection.TextAlignment = C1TextAlignment.Left;
            tool.RichTextBox = _box;
            Assert.False(tool.IsChecked);
            Press(tool);
            Assert.Equal(alignment, _box.Selection.TextAlignment);
            Assert.True(tool.IsChecked);
            Press(tool);
            Assert.Equal(C1TextAlignment.Left, _box.Selection.TextAlignment);
        }

        // Only the paragraphs that the selection covers change.
        _box.Select(0, 3);
        Assert.Equal(C1TextAlignment.Left, _box.Selection.TextAlignment);
    }

    [Fact]
    public void FontSizeToolsAddAndTakeTwo()
    {
        var size = _box.Selection.FontSize;
        Press(new C1IncreaseFontSizeTool { RichTextBox = _box });
        // Each press moves the size by 2, so one step up and two down end 2 below the start.
        Assert.Equal(size + 2, _box.Selection.FontSize);
        Press(new C1DecreaseFontSizeTool { RichTextBox = _box });
        Press(new C1DecreaseFontSizeTool { RichTextBox = _box });
        Assert.Equal(size - 2, _box.Selection.FontSize);
    }

    [Fact]
    public void UndoAndRedoFollowTheHistory()
    {
        var undo = new C1UndoTool { RichTextBox = _box };
        var redo = new C1RedoTool { RichTextBox = _box };
        // A new box has an empty history, so both tools start disabled.
        Assert.False(undo.IsEnabled);
        Assert.False(redo.IsEnabled);

        // A box cleared and then set again is followed as before.
        undo.RichTextBox = null;
        undo.RichTextBox = _box;
        Press(new C1BoldTool { RichTextBox = _box });
        Assert.True(undo.IsEnabled);

        // The bold click is the only history step, so undoing it disables undo and enables redo.
        Press(undo);
        Assert.Equal(FontWeights.Normal, _box.Selection.FontWeight);
        Assert.False(undo.IsEnabled);
        Assert.True(redo.IsEnabled);

        Press(redo);
        Assert.Equal(FontWeights.Bold, _box.Selection.FontWeight);
        Assert.True(undo.IsEnabled);
        Assert.False(redo.IsEnabled);
    }

    [Fact]
    public void AToggleFollowsANewBoxAndLeavesTheOldOne()
    {
        var bold = new C1BoldTool { RichTextBox = _box };
        var other = new C1RichTextBox { Text = "Other" };
        other.Select(0, 5);
        other.Selection.FontWeight = FontWeights.Bold;

        bold.RichTextBox = other;
        // The tool reads the new box's selection at once, and "Other" is bold.
        Assert.True(bold.IsChecked);

        // The old box no longer refreshes the tool; the new one does.
        bold.IsChecked = false;
        _box.Select(0, 2);
        Assert.False(bold.IsChecked);
        other.Select(0, 3);
        Assert.True(bold.IsChecked);
    }

    private class ToolbarContext
    {
        public C1RichTextBox RichTextBox { get; set; }
    }

    [Fact]
    public void InitializeGivesAToolItsBoxFromTheDataContext()
    {
        var undo = new C1UndoTool();
        // After Initialize, the tool takes its box from the RichTextBox property of the
        // DataContext it is given.
        C1RichTextTool.Initialize(undo, C1ButtonTool.RichTextBoxProperty);
        undo.DataContext = new ToolbarContext { RichTextBox = _box };
        Assert.Same(_box, undo.RichTextBox);
        Assert.False(undo.IsEnabled);

        // Formatting set straight on the selection also goes into the history and enables undo.
        _box.Selection.FontWeight = FontWeights.Bold;
        Assert.True(undo.IsEnabled);

        // A new box whose history is empty disables the tool again.
        undo.DataContext = new ToolbarContext { RichTextBox = new C1RichTextBox() };
        Assert.False(undo.IsEnabled);
    }

    [Fact]
    public void PressingAToolWithNoBox()
    {
        // Bold with no box throws, while the font-size tool with no box does nothing.
        Assert.Throws<InvalidOperationException>(() => Press(new C1BoldTool()));
        Press(new C1IncreaseFontSizeTool());
    }
}
