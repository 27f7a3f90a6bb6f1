// Stand-in for the few UWP XAML types that 001_C1XamlRichTextBox uses (UWP does not run here):
// just enough of the XAML object model, dependency properties, bindings and buttons for the tools to run.
using System;
using System.Collections.Generic;

namespace Windows.UI.Xaml
{
    /// <summary>
    /// Keeps property values and bindings in per-object dictionaries and reads each binding from
    /// the element's own DataContext by reflection; unlike UWP, no element tree is formed, so a
    /// DataContext is never inherited.
    /// </summary>
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedEventArgs : EventArgs
    {
    }

    public enum FocusState
    {
        Unfocused,
        Pointer,
        Keyboard,
        Programmatic,
    }

    /// <summary>
    /// Unlike UWP's class, this one carries no Property, only the old and new values.
    /// </summary>
    public sealed class DependencyPropertyChangedEventArgs
    {
        internal DependencyPropertyChangedEventArgs(object oldValue, object newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public object OldValue { get; private set; }
        public object NewValue { get; private set; }
    }

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue)
            : this(defaultValue, null)
        {
        }

        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            DefaultValue = defaultValue;
            PropertyChangedCallback = propertyChangedCallback;
        }

        public object DefaultValue { get; private set; }
        public PropertyChangedCallback PropertyChangedCallback { get; private set; }
    }

    public sealed class DependencyProperty
    {
        private DependencyProperty(PropertyMetadata metadata)
        {
            Metadata = metadata ?? new PropertyMetadata(null);
        }

        internal PropertyMetadata Metadata { get; private set; }

        /// <summary>
        /// Register here ignores the name and both types and keeps only the metadata, where UWP
        /// records the property against its owner type.
        /// </summary>
        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            return new DependencyProperty(typeMetadata);
        }

        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
        {
            return new DependencyProperty(defaultMetadata);
        }
    }

    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> _values = new Dictionary<DependencyProperty, object>();

        public object GetValue(DependencyProperty dp)
        {
            object value;
            return _values.TryGetValue(dp, out value) ? value : dp.Metadata.DefaultValue;
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            object oldValue = GetValue(dp);
            _values[dp] = value;
            if (!Equals(oldValue, value) && dp.Metadata.PropertyChangedCallback != null)
                dp.Metadata.PropertyChangedCallback(this, new DependencyPropertyChangedEventArgs(oldValue, value));
        }

        public void ClearValue(DependencyProperty dp)
        {
            _values.Remove(dp);
        }
    }

    public class FrameworkElement : DependencyObject
    {
        private readonly Dictionary<DependencyProperty, Data.Binding> _bindings = new Dictionary<DependencyProperty, Data.Binding>();
        private object _dataContext;

        public object DataContext
        {
            get { return _dataContext; }
            set
            {
                _dataContext = value;
                foreach (var binding in _bindings)
                    Apply(binding.Key, binding.Value);
            }
        }

        public void SetBinding(DependencyProperty dp, Data.Binding binding)
        {
            _bindings[dp] = binding;
            Apply(dp, binding);
        }

        // Sets the property from the DataContext's property named by the binding's path.
        private void Apply(DependencyProperty dp, Data.Binding binding)
        {
            var source = _dataContext == null ? null : _dataContext.GetType().GetProperty(binding.Path.Path);
            SetValue(dp, source == null ? null : source.GetValue(_dataContext, null));
        }
    }
}

namespace Windows.UI.Xaml.Data
{
    public class PropertyPath
    {
        public PropertyPath(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    public class Binding
    {
        public PropertyPath Path { get; set; }
    }
}

namespace Windows.UI.Xaml.Controls
{
    public class Control : FrameworkElement
    {
        public Control()
        {
            IsEnabled = true;
        }

        public bool IsEnabled { get; set; }

        /// <summary>
        /// Focus moves no focus in this stub and just answers IsEnabled, where UWP tries to give
        /// the control focus.
        /// </summary>
        public bool Focus(FocusState value)
        {
            return IsEnabled;
        }
    }

    public class Button : Control
    {
        public event RoutedEventHandler Click;

        internal void RaiseClick()
        {
            var click = Click;
            if (click != null)
                click(this, new RoutedEventArgs());
        }
    }
}

namespace Windows.UI.Xaml.Automation.Peers
{
    public class ButtonAutomationPeer
    {
        private readonly Controls.Button _owner;

        public ButtonAutomationPeer(Controls.Button owner)
        {
            _owner = owner;
        }

        // Presses the button: a disabled button raises no Click.
        public void Invoke()
        {
            if (_owner.IsEnabled)
                _owner.RaiseClick();
        }
    }
}

namespace Windows.UI.Text
{
    public struct FontWeight
    {
        public ushort Weight;
    }

    public static class FontWeights
    {
        public static FontWeight Normal
        {
            get { return new FontWeight { Weight = 400 }; }
        }

        public static FontWeight Bold
        {
            get { return new FontWeight { Weight = 700 }; }
        }
    }

    /// <summary>
    /// This stub lacks Oblique (1), which UWP's FontStyle has.
    /// </summary>
    public enum FontStyle
    {
        Normal = 0,
        Italic = 2,
    }
}
