// Stand-in for the Silverlight runtime: data binding (paths, modes, sources, converters, validation
// on exceptions) and the string conversions that XAML and bindings share.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;

namespace System.Windows.Data
{
    public enum BindingMode { OneWay, OneTime, TwoWay }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public class Binding
    {
        public Binding() { }
        public Binding(string path)
        {
            Path = new PropertyPath(path);
        }

        public PropertyPath Path { get; set; }
        public BindingMode Mode { get; set; }
        public object Source { get; set; }
        public string ElementName { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public bool ValidatesOnExceptions { get; set; }
        public bool NotifyOnValidationError { get; set; }
        public string StringFormat { get; set; }
    }

    public class BindingExpression
    {
        private readonly DependencyObject _target;
        private readonly DependencyProperty _property;
        private readonly List<Action> _detach = new List<Action>();
        private object _leafOwner;
        private PropertyInfo _leafProperty;
        private bool _updatingTarget;

        internal BindingExpression(DependencyObject target, DependencyProperty property, Binding binding)
        {
            _target = target;
            _property = property;
            ParentBinding = binding;
        }

        public Binding ParentBinding { get; private set; }

        public object DataItem { get; private set; }

        /// <summary>True while the binding sets its target.</summary>
        internal bool UpdatingTarget
        {
            get { return _updatingTarget; }
        }

        internal void Attach()
        {
            _target.ValueChanged += TargetChanged;
            Refresh();
        }

        internal void Detach()
        {
            _target.ValueChanged -= TargetChanged;
            Unlisten();
        }

        internal void OnDataContextChanged()
        {
            if (ParentBinding.Source == null && ParentBinding.ElementName == null)
            {
                Refresh();
            }
        }

        private object FindSource()
        {
            if (ParentBinding.Source != null)
            {
                return ParentBinding.Source;
            }
            FrameworkElement element = _target as FrameworkElement;
            if (element == null)
            {
                return null;
            }
            if (ParentBinding.ElementName != null)
            {
                return element.FindName(ParentBinding.ElementName);
            }
            if (_property == FrameworkElement.DataContextProperty)
            {
                FrameworkElement parent = element.Parent as FrameworkElement;
                return parent == null ? null : parent.DataContext;
            }
            return element.DataContext;
        }

        private void Unlisten()
        {
            foreach (Action detach in _detach)
            {
                detach();
            }
            _detach.Clear();
        }

        /// <summary>Follows the property of an item that the path reads next.</summary>
        private void Listen(object item, string propertyName)
        {
            INotifyPropertyChanged notifying = item as INotifyPropertyChanged;
            if (notifying != null)
            {
                PropertyChangedEventHandler handler = (s, e) =>
                {
                    if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == propertyName)
                    {
                        _target.Dispatcher.BeginInvokeOrRun(Refresh);
                    }
                };
                notifying.PropertyChanged += handler;
                _detach.Add(() => notifying.PropertyChanged -= handler);
            }
            DependencyObject dependency = item as DependencyObject;
            if (dependency != null && dependency != _target)
            {
                Action<DependencyObject, DependencyProperty> handler = (s, p) =>
                {
                    if (p.Name == propertyName)
                    {
                        Refresh();
                    }
                };
                dependency.ValueChanged += handler;
                _detach.Add(() => dependency.ValueChanged -= handler);
            }
        }

        /// <summary>Walks the path from the source again and sets the target from its end.</summary>
        internal void Refresh()
        {
            Unlisten();
            object item = FindSource();
            DataItem = item;
            _leafOwner = null;
            _leafProperty = null;
            // Steps are split on dots only, and FindProperty skips indexers. So a path with an
            // indexer, or with an attached property such as (Grid.Row), resolves to nothing and
            // the target gets its default. Silverlight's bindings follow both kinds of path.
            string[] steps = ParentBinding.Path == null || string.IsNullOrEmpty(ParentBinding.Path.Path) || ParentBinding.Path.Path == "."
                ? new string[0] : ParentBinding.Path.Path.Split('.');
            bool resolved = item != null || ParentBinding.Source != null;
            for (int i = 0; i < steps.Length && resolved; i++)
            {
                PropertyInfo property = item == null ? null : TypeConversion.FindProperty(item.GetType(), steps[i]);
                if (property == null)
                {
                    resolved = false;
                    break;
                }
                Listen(item, steps[i]);
                _leafOwner = item;
                _leafProperty = property;
                item = property.GetValue(property.GetMethod.IsStatic ? null : item);
            }
            if (resolved)
            {
                UpdateTarget(item);
            }
            else
            {
                // A path that leads nowhere (no DataContext yet) gives the property its default, without the converter.
                _updatingTarget = true;
                _target.SetValue(_property, _property.DefaultValue);
                _updatingTarget = false;
            }
        }

        private void UpdateTarget(object value)
        {
            if (ParentBinding.Converter != null)
            {
                value = ParentBinding.Converter.Convert(value, _property.PropertyType, ParentBinding.ConverterParameter, CultureInfo.CurrentCulture);
            }
            if (value != null && ParentBinding.StringFormat != null)
            {
                value = string.Format(CultureInfo.CurrentCulture, "{0:" + ParentBinding.StringFormat + "}", value);
            }
            _updatingTarget = true;
            try
            {
                _target.SetValue(_property, TypeConversion.ConvertTo(value, _property.PropertyType));
            }
            finally
            {
                _updatingTarget = false;
            }
        }

        private void TargetChanged(DependencyObject target, DependencyProperty property)
        {
            // Every change of the target is written back to the source at once. A Silverlight
            // TwoWay binding on TextBox.Text writes back by default only when the box loses focus.
            if (property == _property && !_updatingTarget && ParentBinding.Mode == BindingMode.TwoWay)
            {
                UpdateSource();
            }
        }

        public void UpdateSource()
        {
            if (_leafProperty == null)
            {
                return;
            }
            FrameworkElement element = _target as FrameworkElement;
            try
            {
                object value = _target.GetValue(_property);
                if (ParentBinding.Converter != null)
                {
                    value = ParentBinding.Converter.ConvertBack(value, _leafProperty.PropertyType, ParentBinding.ConverterParameter, CultureInfo.CurrentCulture);
                }
                try
                {
                    _leafProperty.SetValue(_leafOwner, TypeConversion.ConvertTo(value, _leafProperty.PropertyType));
                }
                catch (TargetInvocationException e)
                {
                    throw e.InnerException;
                }
                if (element != null)
                {
                    Validation.Clear(element, this, ParentBinding.NotifyOnValidationError);
                }
            }
            catch (Exception e)
            {
                if (!ParentBinding.ValidatesOnExceptions || element == null)
                {
                    throw;
                }
                Validation.Add(element, new ValidationError(this, e), ParentBinding.NotifyOnValidationError);
            }
        }
    }

    /// <summary>The string conversions that XAML attributes and bindings need.</summary>
    internal static class TypeConversion
    {
        internal static PropertyInfo FindProperty(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo property = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (property != null && property.GetIndexParameters().Length == 0)
                {
                    return property;
                }
            }
            return null;
        }

        internal static object ConvertTo(object value, Type type)
        {
            Type underlying = Nullable.GetUnderlyingType(type);
            if (value == null || value == DependencyProperty.UnsetValue)
            {
                return type.IsValueType && underlying == null ? Activator.CreateInstance(type) : null;
            }
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            type = underlying ?? type;
            if (type == typeof(string))
            {
                return System.Convert.ToString(value, CultureInfo.CurrentCulture);
            }
            string text = value as string;
            if (text != null)
            {
                if (type.IsEnum)
                {
                    return Enum.Parse(type, text, true);
                }
                MethodInfo parse = type.GetMethod("Parse", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(string) }, null);
                if (parse != null && type.Assembly == typeof(TypeConversion).Assembly)
                {
                    return parse.Invoke(null, new object[] { text });
                }
                if (type == typeof(Uri))
                {
                    return new Uri(text, UriKind.RelativeOrAbsolute);
                }
                TypeConverter converter = TypeDescriptor.GetConverter(type);
                if (converter.CanConvertFrom(typeof(string)))
                {
                    return converter.ConvertFromString(null, CultureInfo.CurrentCulture, text);
                }
            }
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
            {
                return System.Convert.ChangeType(value, type, CultureInfo.CurrentCulture);
            }
            throw new InvalidCastException("Cannot convert " + value.GetType().Name + " to " + type.Name);
        }
    }
}

namespace System.Windows
{
    public class PropertyPath
    {
        public PropertyPath(string path)
        {
            Path = path;
        }
        public string Path { get; private set; }
    }
}

namespace System.Windows.Controls
{
    public enum ValidationErrorEventAction { Added, Removed }

    public class ValidationError
    {
        internal ValidationError(object source, Exception exception)
        {
            Source = source;
            Exception = exception;
        }
        internal object Source { get; private set; }
        public Exception Exception { get; private set; }
        public object ErrorContent
        {
            get { return Exception.Message; }
        }
    }

    public class ValidationErrorEventArgs : RoutedEventArgs
    {
        internal ValidationErrorEventArgs(ValidationErrorEventAction action, ValidationError error)
        {
            Action = action;
            Error = error;
        }
        public ValidationErrorEventAction Action { get; private set; }
        public ValidationError Error { get; private set; }
        public bool Handled { get; set; }
    }

    public static class Validation
    {
        private static readonly DependencyProperty ErrorsProperty =
            DependencyProperty.RegisterAttached("Errors", typeof(ObservableCollection<ValidationError>), typeof(Validation), null);

        public static ReadOnlyObservableCollection<ValidationError> GetErrors(DependencyObject element)
        {
            return new ReadOnlyObservableCollection<ValidationError>(Errors(element));
        }

        public static bool GetHasError(DependencyObject element)
        {
            return Errors(element).Count > 0;
        }

        private static ObservableCollection<ValidationError> Errors(DependencyObject element)
        {
            ObservableCollection<ValidationError> errors = element.ReadLocalValue(ErrorsProperty) as ObservableCollection<ValidationError>;
            if (errors == null)
            {
                errors = new ObservableCollection<ValidationError>();
                element.SetValue(ErrorsProperty, errors);
            }
            return errors;
        }

        internal static void Add(FrameworkElement element, ValidationError error, bool notify)
        {
            Clear(element, error.Source, notify);
            Errors(element).Add(error);
            if (notify)
            {
                element.RaiseBindingValidationError(new ValidationErrorEventArgs(ValidationErrorEventAction.Added, error) { OriginalSource = element });
            }
        }

        internal static void Clear(FrameworkElement element, object source, bool notify)
        {
            ObservableCollection<ValidationError> errors = Errors(element);
            foreach (ValidationError error in errors.Where(e => e.Source == source).ToArray())
            {
                errors.Remove(error);
                if (notify)
                {
                    element.RaiseBindingValidationError(new ValidationErrorEventArgs(ValidationErrorEventAction.Removed, error) { OriginalSource = element });
                }
            }
        }
    }
}
