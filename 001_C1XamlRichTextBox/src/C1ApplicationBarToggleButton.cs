/*
 * Base for toolbar buttons that toggle one formatting value on the selection of a C1RichTextBox.
 * Setting RichTextBox moves four event subscriptions from the old box to the new one. Each of
 * those events, and the setter itself, calls Update, which recomputes IsChecked from the
 * selection. A click writes the opposite of the current IsChecked state to every edit range
 * through the subclass's SetValue.
 */
using System;
using System.Linq;
using C1.Xaml.RichTextBox.Documents;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace C1.Xaml.RichTextBox
{
    public abstract class C1ApplicationBarToggleButton<T> : Button, IUpdateableTool
    {
        private C1RichTextBox _rtb;

        protected C1ApplicationBarToggleButton()
        {
            this.Click += ToogleApplicationBarIconButton_Click;
        }

        public virtual void Update()
        {
            if (this.RichTextBox != null)
                this.IsChecked = this.RichTextBox.Selection.EditRanges.All(r => CheckedValue.Equals(GetValue(r)));
        }

        protected abstract T GetValue(C1.Xaml.RichTextBox.Documents.C1TextRange range);

        protected abstract void SetValue(C1.Xaml.RichTextBox.Documents.C1TextRange range, T value);

        #region Properties
        public bool IsChecked { get; set; }

        protected abstract T CheckedValue { get; }

        protected abstract T UnCheckedValue { get; }

        public C1RichTextBox RichTextBox
        {
            get { return _rtb; }
            set
            {
                // Assigning the same instance does nothing, so handlers are never attached twice
                // to one box.
                if (_rtb != value)
                {
                    if (_rtb != null)
                    {
                        _rtb.TextChanged -= rtb_TextChanged;
                        _rtb.SelectionChanged -= rtb_SelectionChanged;
                        _rtb.DocumentChanged -= rtb_DocumentChanged;
                        _rtb.ViewModeChanged -= rtb_ViewModeChanged;
                    }

                    _rtb = value;

                    if (value != null)
                    {
                        _rtb.TextChanged += rtb_TextChanged;
                        _rtb.SelectionChanged += rtb_SelectionChanged;
                        _rtb.DocumentChanged += rtb_DocumentChanged;
                        _rtb.ViewModeChanged += rtb_ViewModeChanged;
                    }

                    Update();
                }
            }
        }
        #endregion

        #region Button Events

        private void ToogleApplicationBarIconButton_Click(object sender, RoutedEventArgs e)
        {
            // A click with no box set throws InvalidOperationException instead of being ignored.
            if (this.RichTextBox == null)
                throw new InvalidOperationException("C1RichTextBox should be set.");

            using (var group = new DocumentHistoryGroup(this.RichTextBox.DocumentHistory))
            {
                var range = this.RichTextBox.Selection;
                // The value is read from IsChecked before any edit. For the bold tool, a fully
                // bold selection (IsChecked true) gets Normal, and anything else gets Bold.
                var value = this.IsChecked ? UnCheckedValue : CheckedValue;
                range.TrimRuns();
                // The trimmed range is assigned back to Selection before its edit ranges are
                // walked.
                this.RichTextBox.Selection = range;
                foreach (var editRange in range.EditRanges)
                {
                    SetValue(editRange, value);
                }
                this.RichTextBox.Focus(FocusState.Programmatic);
            }
        }
        #endregion

        #region Events
        void rtb_ViewModeChanged(object sender, C1.Xaml.PropertyChangedEventArgs<TextViewMode> e)
        {
            Update();
        }

        void rtb_DocumentChanged(object sender, EventArgs e)
        {
            Update();
        }

        void rtb_SelectionChanged(object sender, EventArgs e)
        {
            Update();
        }

        void rtb_TextChanged(object sender, C1.Xaml.RichTextBox.Documents.C1TextChangedEventArgs e)
        {
            Update();
        }
        #endregion
    }
}
