// Stand-in for the Silverlight runtime: dependency properties, the value store that bindings,
// XAML and the controls share.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Data;
using System.Windows.Threading;

namespace System.Windows
{
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue) : this(defaultValue, null) { }
        public PropertyMetadata(PropertyChangedCallback propertyChangedCallback) : this(null, propertyChangedCallback) { }
        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            DefaultValue = defaultValue;
            PropertyChangedCallback = propertyChangedCallback;
        }
        public object DefaultValue { get; private set; }
        public PropertyChangedCallback PropertyChangedCallback { get; private set; }
    }

    public class DependencyPropertyChangedEventArgs : EventArgs
    {
        internal DependencyPropertyChangedEventArgs(DependencyProperty property, object oldValue, object newValue)
        {
            Property = property;
            OldValue = oldValue;
            NewValue = newValue;
        }
        public DependencyProperty Property { get; private set; }
        public object OldValue { get; private set; }
        public object NewValue { get; private set; }
    }

    public class DependencyProperty
    {
        public static readonly object UnsetValue = new object();

        private DependencyProperty(string name, Type propertyType, Type ownerType, PropertyMetadata metadata)
        {
            Name = name;
            PropertyType = propertyType;
            OwnerType = ownerType;
            Metadata = metadata ?? new PropertyMetadata(null);
        }

        internal string Name { get; private set; }
        internal Type PropertyType { get; private set; }
        internal Type OwnerType { get; private set; }
        internal PropertyMetadata Metadata { get; private set; }

        internal object DefaultValue
        {
            get
            {
                object value = Metadata.DefaultValue;
                if (value == null && PropertyType.IsValueType && Nullable.GetUnderlyingType(PropertyType) == null)
                {
                    value = Activator.CreateInstance(PropertyType);
                }
                return value;
            }
        }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            return new DependencyProperty(name, propertyType, ownerType, typeMetadata);
        }

        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
        {
            return new DependencyProperty(name, propertyType, ownerType, defaultMetadata);
        }

        /// <summary>The property that a type (or one of its bases) declares as the static field NameProperty.</summary>
        internal static DependencyProperty Find(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name + "Property", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (field != null && field.GetValue(null) is DependencyProperty property)
                {
                    return property;
                }
            }
            return null;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> _values = new Dictionary<DependencyProperty, object>();
        private readonly Dictionary<DependencyProperty, BindingExpression> _bindings = new Dictionary<DependencyProperty, BindingExpression>();

        /// <summary>Raised after any property of this object changed; bindings listen to it.</summary>
        internal event Action<DependencyObject, DependencyProperty> ValueChanged;

        public Dispatcher Dispatcher
        {
            // In this stub every object, whatever thread made it, returns the single shared
            // dispatcher; in Silverlight an object's Dispatcher belongs to the thread that created
            // it.
            get { return Dispatcher.Current; }
        }

        public bool CheckAccess()
        {
            return Dispatcher.CheckAccess();
        }

        /// <summary>
        /// This stub reads and writes values from any thread with no access check; Silverlight
        /// throws UnauthorizedAccessException (invalid cross-thread access) when GetValue or
        /// SetValue is called off the UI thread.
        /// </summary>
        public object GetValue(DependencyProperty dp)
        {
            object value;
            if (_values.TryGetValue(dp, out value))
            {
                return value;
            }
            return GetInheritedValue(dp);
        }

        internal bool HasLocalValue(DependencyProperty dp)
        {
            return _values.ContainsKey(dp);
        }

        /// <summary>A value that the object takes from elsewhere (the parent's DataContext) when none is set.</summary>
        internal virtual object GetInheritedValue(DependencyProperty dp)
        {
            return dp.DefaultValue;
        }

        /// <summary>
        /// For a bound property this stub gives the stored value, or UnsetValue when none has been
        /// set yet; Silverlight gives the BindingExpression itself.
        /// </summary>
        public object ReadLocalValue(DependencyProperty dp)
        {
            object value;
            return _values.TryGetValue(dp, out value) ? value : DependencyProperty.UnsetValue;
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            value = CoerceValue(dp, value);
            // A local value takes the place of a one-way binding, as in Silverlight; a two-way
            // binding stays and takes the value to its source.
            BindingExpression binding;
            if (_bindings.TryGetValue(dp, out binding) && binding.ParentBinding.Mode != BindingMode.TwoWay && !binding.UpdatingTarget)
            {
                binding.Detach();
                _bindings.Remove(dp);
            }
            object oldValue = GetValue(dp);
            _values[dp] = value;
            if (!Equals(oldValue, value))
            {
                OnValueChanged(dp, oldValue, value);
            }
        }

        /// <summary>The value a property takes when it is given this one.</summary>
        internal virtual object CoerceValue(DependencyProperty dp, object value)
        {
            return value;
        }

        internal virtual void OnValueChanged(DependencyProperty dp, object oldValue, object newValue)
        {
            if (dp.Metadata.PropertyChangedCallback != null)
            {
                dp.Metadata.PropertyChangedCallback(this, new DependencyPropertyChangedEventArgs(dp, oldValue, newValue));
            }
            if (ValueChanged != null)
            {
                ValueChanged(this, dp);
            }
        }

        internal BindingExpression SetBindingExpression(DependencyProperty dp, Binding binding)
        {
            BindingExpression old;
            if (_bindings.TryGetValue(dp, out old))
            {
                old.Detach();
            }
            BindingExpression expression = new BindingExpression(this, dp, binding);
            _bindings[dp] = expression;
            expression.Attach();
            return expression;
        }

        internal BindingExpression GetBindingExpressionOf(DependencyProperty dp)
        {
            BindingExpression expression;
            return _bindings.TryGetValue(dp, out expression) ? expression : null;
        }

        internal IEnumerable<BindingExpression> BindingExpressions
        {
            get { return _bindings.Values; }
        }
    }
}
