/*
 * Base for one-shot buttons that run an action on the selection of a C1RichTextBox. RichTextBox is
 * a dependency property registered through C1RichTextTool, so box changes reach its change
 * callback, which refreshes subclasses that implement IUpdateableTool. A click calls OnClick,
 * which, when a box is set, optionally trims the selection's runs, calls the subclass's Do on it
 * and returns focus to the box.
 */
using C1.Xaml.RichTextBox.Documents;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
namespace C1.Xaml.RichTextBox
{
    public abstract class C1ButtonTool : Button
    {
        public static readonly DependencyProperty RichTextBoxProperty = C1RichTextTool.RegisterProperty(typeof(C1ButtonTool));
        protected bool TrimRuns { get; set; }

        protected C1ButtonTool()
        {
            // Trimming is on by default, and a subclass may turn it off in its constructor.
            this.TrimRuns = true;
            this.Click += Button_Click;
        }

        protected virtual void OnClick()
        {
            if (this.RichTextBox != null)
            {
                using (var group = new DocumentHistoryGroup(this.RichTextBox.DocumentHistory))
                {
                    var range = this.RichTextBox.Selection;
                    if (TrimRuns)
                    {
                        range.TrimRuns();
                        this.RichTextBox.Selection = range;
                    }
                    Do(range);
                    this.RichTextBox.Focus(FocusState.Programmatic);
                }
            }
        }

        protected abstract void Do(C1.Xaml.RichTextBox.Documents.C1TextRange range);

        #region Properties
        public C1RichTextBox RichTextBox
        {
            get { return (C1RichTextBox)GetValue(RichTextBoxProperty); }
            set
            {
                // Only stores the reference and subscribes to nothing here. Enabled state is refreshed
                // by C1RichTextTool's change callback, through IUpdateableTool.
                SetValue(RichTextBoxProperty, value);
            }
        }
        #endregion

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            OnClick();
        }
    }
}
