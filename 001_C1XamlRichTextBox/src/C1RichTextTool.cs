/*
 * Shared plumbing for tools whose RichTextBox is a dependency property. RegisterProperty creates
 * that property with OnRichTextBoxChanged as its change callback, and Initialize binds it to a
 * RichTextBox path on the element's data context. When the property changes on an IUpdateableTool,
 * the callback detaches the four handlers it stored on the element for the old box. It then
 * attaches four new ones to the new box, each calling Update, and stores them. Handlers are kept
 * in private attached properties so the exact delegate instances can be removed later.
 */
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Data;

namespace C1.Xaml.RichTextBox
{
    public static class C1RichTextTool
    {
        public static void Initialize(FrameworkElement element, DependencyProperty property)
        {
            // The Binding has no Source, so it resolves RichTextBox against the element's
            // DataContext.
            element.SetBinding(property, new Binding() { Path = new PropertyPath("RichTextBox") });
        }

        public static DependencyProperty RegisterProperty(Type ownerType)
        {
            // The name is always RichTextBox, so each owner type gets a property of that name, and
            // any change to it runs OnRichTextBoxChanged.
            return DependencyProperty.Register("RichTextBox", typeof(C1RichTextBox), ownerType, new PropertyMetadata(null, OnRichTextBoxChanged));
        }

        /// <summary>
        /// Each event has one slot, holding the delegate subscribed to the current box. A lambda
        /// can only be unsubscribed through the same instance that was added, so that instance must
        /// be kept.
        /// </summary>
        static readonly DependencyProperty TextChangedHandlerProperty = DependencyProperty.RegisterAttached("TextChangedHandler", typeof(EventHandler<C1.Xaml.RichTextBox.Documents.C1TextChangedEventArgs>), typeof(C1RichTextTool), new PropertyMetadata(null));
        static readonly DependencyProperty SelectionChangedHandlerProperty = DependencyProperty.RegisterAttached("SelectionChangedHandler", typeof(EventHandler), typeof(C1RichTextTool), new PropertyMetadata(null));
        static readonly DependencyProperty DocumentChangedHandlerProperty = DependencyProperty.RegisterAttached("DocumentChangedHandler", typeof(EventHandler), typeof(C1RichTextTool), new PropertyMetadata(null));
        static readonly DependencyProperty ViewModeChangedHandlerProperty = DependencyProperty.RegisterAttached("ViewModeHandler", typeof(EventHandler<C1.Xaml.PropertyChangedEventArgs<TextViewMode>>), typeof(C1RichTextTool), new PropertyMetadata(null));

        static void OnRichTextBoxChanged(DependencyObject d, DependencyPropertyChangedEventArgs a)
        {
            // Elements that are not IUpdateableTool are ignored: no handlers are attached and
            // nothing is refreshed.
            if (d is IUpdateableTool t)
            {
                // Update runs here only for a non-null box, and before the old box's handlers are
                // removed.
                if (a.NewValue != null)
                    t.Update();

                var oldRtb = a.OldValue as C1RichTextBox;
                // Old handlers are removed only when the previous value was a C1RichTextBox.
                if (oldRtb != null)
                {
                    var textChangedHandler = d.GetValue(TextChangedHandlerProperty) as EventHandler<C1.Xaml.RichTextBox.Documents.C1TextChangedEventArgs>;
                    if (textChangedHandler != null)
                    {
                        oldRtb.TextChanged -= textChangedHandler;

                        // Clearing the slot leaves nothing to remove again if the box later
                        // changes to null.
                        d.ClearValue(TextChangedHandlerProperty);
                    }

                    var selectionChangedHandler = d.GetValue(SelectionChangedHandlerProperty) as EventHandler;
                    if (selectionChangedHandler != null)
                    {
                        oldRtb.SelectionChanged -= selectionChangedHandler;

                        d.ClearValue(SelectionChangedHandlerProperty);
                    }

                    var documentChangedHandler = d.GetValue(DocumentChangedHandlerProperty) as EventHandler;
                    if (documentChangedHandler != null)
                    {
                        oldRtb.DocumentChanged -= documentChangedHandler;

                        d.ClearValue(DocumentChangedHandlerProperty);
                    }
                    var viewModeChangedHandler = d.GetValue(ViewModeChangedHandlerProperty) as EventHandler<C1.Xaml.PropertyChangedEventArgs<TextViewMode>>;
                    if (viewModeChangedHandler != null)
                    {
                        oldRtb.ViewModeChanged -= viewModeChangedHandler;

                        d.ClearValue(ViewModeChangedHandlerProperty);
                    }

                    // Update RedoTool UndoTool button for C1RichTextBox.DocumentHistory
                    if (t is C1RedoTool || t is C1UndoTool)
                        t.Update();
                }

                var newRtb = a.NewValue as C1RichTextBox;
                if (newRtb != null)
                {
                    // Each new handler only calls Update, so any text, selection, document or view
                    // mode change refreshes the tool's state.
                    EventHandler<C1.Xaml.RichTextBox.Documents.C1TextChangedEventArgs> textChangedHandler = (s, e) =>
                    {
                        t.Update();
                    };
                    newRtb.TextChanged += textChangedHandler;
                    // The handler is stored right after subscribing, so the next change of
                    // RichTextBox can find and detach it.
                    d.SetValue(TextChangedHandlerProperty, textChangedHandler);

                    EventHandler selectionChangedHandler = (s, e) =>
                    {
                        t.Update();
                    };
                    newRtb.SelectionChanged += selectionChangedHandler;
                    d.SetValue(SelectionChangedHandlerProperty, selectionChangedHandler);

                    EventHandler documentChangedHandler = (s, e) =>
                    {
                        t.Update();
                    };
                    newRtb.DocumentChanged += documentChangedHandler;
                    d.SetValue(DocumentChangedHandlerProperty, documentChangedHandler);

                    EventHandler<C1.Xaml.PropertyChangedEventArgs<TextViewMode>> viewModeChangedHandler = (s, e) =>
                    {
                        t.Update();
                    };
                    newRtb.ViewModeChanged += viewModeChangedHandler;
                    d.SetValue(ViewModeChangedHandlerProperty, viewModeChangedHandler);
                }
            }
        }
    }
}
