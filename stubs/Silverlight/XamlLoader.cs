// Stand-in for the Silverlight runtime: Application.LoadComponent reads a module's embedded XAML and
// builds its elements: types by xmlns, attributes to properties, events to the root's handlers,
// x:Name into the name scope, property elements, content properties, x:Key resources,
// {StaticResource}, {Binding} and {x:Null}.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Data;
using System.Xml.Linq;

namespace System.Windows.Markup
{
    internal class XamlLoader
    {
        private const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        private const string Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

        private readonly object _root;
        private readonly Assembly _assembly;
        private readonly Dictionary<string, object> _scope = new Dictionary<string, object>();
        private readonly List<object> _stack = new List<object>();
        private readonly List<Action> _deferred = new List<Action>();

        private XamlLoader(object root, Assembly assembly, IEnumerable<object> outer)
        {
            _root = root;
            _assembly = assembly;
            _stack.AddRange(outer);
        }

        internal static void LoadComponent(object component, Uri resourceLocator)
        {
            string[] parts = resourceLocator.OriginalString.TrimStart('/').Split(new[] { ";component/" }, 2, StringSplitOptions.None);
            Assembly assembly = Assembly.Load(new AssemblyName(parts[0]));
            XDocument document;
            // The XAML is read as a manifest resource named by the path after ";component/";
            // Silverlight keeps compiled page XAML in the assembly's .g.resources resource set and
            // looks it up there.
            using (Stream stream = assembly.GetManifestResourceStream(parts[1]))
            {
                if (stream == null)
                {
                    throw new IOException("XAML resource not found: " + resourceLocator);
                }
                document = XDocument.Load(stream);
            }
            XamlLoader loader = new XamlLoader(component, assembly, Enumerable.Empty<object>());
            FrameworkElement element = component as FrameworkElement;
            if (element != null)
            {
                element.NameScope = loader._scope;
            }
            loader.Build(document.Root, component);
            loader.Finish();
        }

        /// <summary>Builds a template's content with its own name scope.</summary>
        internal static object LoadTemplate(XElement content, Assembly assembly, IEnumerable<object> outer, object root)
        {
            XamlLoader loader = new XamlLoader(root, assembly, outer);
            object result = loader.Build(content, null);
            FrameworkElement element = result as FrameworkElement;
            if (element != null && element.NameScope == null)
            {
                element.NameScope = loader._scope;
            }
            loader.Finish();
            return result;
        }

        private void Finish()
        {
            foreach (Action action in _deferred)
            {
                action();
            }
        }

        private Type ResolveType(XNamespace ns, string name)
        {
            string uri = ns.NamespaceName;
            if (uri.StartsWith(Presentation))
            {
                Type type = typeof(XamlLoader).Assembly.GetTypes().FirstOrDefault(t => t.IsPublic && t.Name == name && t.Namespace.StartsWith("System.Windows"));
                if (type != null)
                {
                    return type;
                }
            }
            else if (uri.StartsWith("clr-namespace:"))
            {
                string clrNamespace = uri.Substring("clr-namespace:".Length).Split(';')[0];
                IEnumerable<Assembly> assemblies = new[] { _assembly }.Concat(AppDomain.CurrentDomain.GetAssemblies());
                foreach (Assembly assembly in assemblies)
                {
                    Type type = assembly.GetType(clrNamespace + "." + name);
                    if (type != null)
                    {
                        return type;
                    }
                }
            }
            throw new XamlParseException("Unknown type " + ns + ":" + name);
        }

        private object Build(XElement element, object instance)
        {
            Type type = instance != null ? instance.GetType() : ResolveType(element.Name.Namespace, element.Name.LocalName);
            if (instance == null)
            {
                instance = Activator.CreateInstance(type, true);
            }
            DataTemplate template = instance as DataTemplate;
            if (template != null)
            {
                foreach (XAttribute attribute in element.Attributes())
                {
                    SetAttribute(instance, type, attribute);
                }
                template.Content = element.Elements().FirstOrDefault(e => !e.Name.LocalName.Contains('.'));
                template.Assembly = _assembly;
                template.Outer = _stack.ToArray();
                template.Root = _root;
                return instance;
            }
            FrameworkElement frameworkElement = instance as FrameworkElement;
            if (frameworkElement != null && frameworkElement.NameScope == null)
            {
                frameworkElement.NameScope = _scope;
            }
            if (instance is Media.Animation.Storyboard storyboard)
            {
                storyboard.NameScope = _scope;
            }
            _stack.Add(instance);
            foreach (XAttribute attribute in element.Attributes())
            {
                SetAttribute(instance, type, attribute);
            }
            foreach (XNode node in element.Nodes())
            {
                XElement child = node as XElement;
                if (child != null && child.Name.LocalName.Contains('.'))
                {
                    string propertyName = child.Name.LocalName.Substring(child.Name.LocalName.IndexOf('.') + 1);
                    List<object> values = child.Elements().Select(e => Build(e, null)).ToList();
                    AddOrSet(instance, propertyName, values, child.Elements().ToList());
                }
                else if (child != null)
                {
                    object value = Build(child, null);
                    AddContent(instance, value, child);
                }
                else if (node is XText text && text.Value.Trim().Length > 0)
                {
                    AddContent(instance, text.Value.Trim(), null);
                }
            }
            _stack.RemoveAt(_stack.Count - 1);
            return instance;
        }

        private void AddContent(object instance, object value, XElement source)
        {
            ResourceDictionary dictionary = instance as ResourceDictionary;
            if (dictionary != null)
            {
                dictionary[Key(source)] = value;
                return;
            }
            IList list = instance as IList;
            if (list != null)
            {
                list.Add(value);
                return;
            }
            ContentPropertyAttribute content = instance.GetType().GetCustomAttribute<ContentPropertyAttribute>(true);
            if (content == null)
            {
                throw new XamlParseException(instance.GetType().Name + " takes no content");
            }
            AddOrSet(instance, content.Name, new List<object> { value }, new List<XElement> { source });
        }

        private static object Key(XElement source)
        {
            XAttribute key = source == null ? null : source.Attribute(XName.Get("Key", Xaml)) ?? source.Attribute(XName.Get("Name", Xaml));
            // An entry with neither x:Key nor x:Name is stored under its XML element, so no string
            // key finds it; Silverlight rejects a resource without a key, except a Style, which it
            // keys by its TargetType.
            return key == null ? (object)source : key.Value;
        }

        private void AddOrSet(object instance, string propertyName, List<object> values, List<XElement> sources)
        {
            PropertyInfo property = Data.TypeConversion.FindProperty(instance.GetType(), propertyName);
            if (property == null)
            {
                throw new XamlParseException("Unknown property " + instance.GetType().Name + "." + propertyName);
            }
            object current = property.GetValue(instance);
            if (current is ResourceDictionary dictionary)
            {
                for (int i = 0; i < values.Count; i++)
                {
                    dictionary[Key(sources[i])] = values[i];
                }
            }
            else if (current is IList list && !(values.Count == 1 && property.PropertyType.IsInstanceOfType(values[0])))
            {
                foreach (object value in values)
                {
                    list.Add(value);
                }
            }
            else
            {
                SetProperty(instance, property, values.Single());
            }
        }

        private void SetProperty(object instance, PropertyInfo property, object value)
        {
            DependencyProperty dp = DependencyProperty.Find(instance.GetType(), property.Name);
            if (value is Binding binding && dp != null && property.PropertyType != typeof(Binding))
            {
                _deferred.Add(() => ((DependencyObject)instance).SetBindingExpression(dp, binding));
                return;
            }
            property.SetValue(instance, Data.TypeConversion.ConvertTo(value, property.PropertyType));
        }

        private void SetAttribute(object instance, Type type, XAttribute attribute)
        {
            XName name = attribute.Name;
            if (attribute.IsNamespaceDeclaration)
            {
                return;
            }
            if (name.Namespace == Xaml)
            {
                if (name.LocalName == "Name")
                {
                    Register(instance, attribute.Value);
                }
                return;
            }
            // Attributes in any other namespace, such as designer ones, are dropped without an
            // error; Silverlight's parser ignores only the namespaces listed in mc:Ignorable and
            // throws on the rest.
            if (name.Namespace != XNamespace.None)
            {
                return;
            }
            object value = attribute.Value.StartsWith("{") && !attribute.Value.StartsWith("{}")
                ? ParseExtension(attribute.Value) : attribute.Value.StartsWith("{}") ? attribute.Value.Substring(2) : attribute.Value;
            string localName = name.LocalName;
            // Only unprefixed Owner.Property names get here, with the owner type resolved in the
            // element's default namespace; a prefixed attached property such as
            // local:Owner.Property is dropped by the namespace check above, though Silverlight
            // sets it.
            if (localName.Contains('.'))
            {
                string[] parts = localName.Split('.');
                XElement owner = attribute.Parent;
                Type ownerType = ResolveType(owner.GetDefaultNamespace(), parts[0]);
                DependencyProperty attached = DependencyProperty.Find(ownerType, parts[1]);
                if (attached == null)
                {
                    throw new XamlParseException("Unknown attached property " + localName);
                }
                SetDependencyValue((DependencyObject)instance, attached, value);
                return;
            }
            if (localName == "Name" && instance is FrameworkElement)
            {
                Register(instance, attribute.Value);
                return;
            }
            EventInfo eventInfo = type.GetEvent(localName);
            if (eventInfo != null)
            {
                MethodInfo handler = _root.GetType().GetMethod(attribute.Value, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (handler == null)
                {
                    throw new XamlParseException("No handler " + attribute.Value + " on " + _root.GetType().Name);
                }
                eventInfo.AddEventHandler(instance, Delegate.CreateDelegate(eventInfo.EventHandlerType, _root, handler));
                return;
            }
            PropertyInfo property = Data.TypeConversion.FindProperty(type, localName);
            if (property != null)
            {
                SetProperty(instance, property, value);
            }
            else if (value is Binding)
            {
                throw new XamlParseException("Unknown property " + type.Name + "." + localName);
            }
            // An attribute that the stand-in does not hold is layout or drawing: it has no effect here.
        }

        private void SetDependencyValue(DependencyObject instance, DependencyProperty dp, object value)
        {
            if (value is Binding binding)
            {
                _deferred.Add(() => ((DependencyObject)instance).SetBindingExpression(dp, binding));
            }
            else
            {
                instance.SetValue(dp, Data.TypeConversion.ConvertTo(value, dp.PropertyType));
            }
        }

        private void Register(object instance, string name)
        {
            _scope[name] = instance;
            FrameworkElement element = instance as FrameworkElement;
            if (element != null)
            {
                element.Name = name;
            }
        }

        /// <summary>The resource of that key, from the elements being built outwards, then the application.</summary>
        private object FindResource(string key)
        {
            for (int i = _stack.Count - 1; i >= 0; i--)
            {
                ResourceDictionary resources = _stack[i] is FrameworkElement element ? element.Resources : _stack[i] as ResourceDictionary;
                if (resources != null && resources.ContainsKey(key))
                {
                    return resources[key];
                }
                if (_stack[i] is Application application && application.Resources.ContainsKey(key))
                {
                    return application.Resources[key];
                }
            }
            if (Application.Current != null && Application.Current.Resources.ContainsKey(key))
            {
                return Application.Current.Resources[key];
            }
            throw new XamlParseException("Unknown resource " + key);
        }

        private object ParseExtension(string text)
        {
            text = text.Trim();
            text = text.Substring(1, text.Length - 2).Trim();
            int space = text.IndexOf(' ');
            string kind = space < 0 ? text : text.Substring(0, space);
            List<string> arguments = SplitArguments(space < 0 ? "" : text.Substring(space + 1));
            switch (kind)
            {
                case "x:Null":
                    return null;
                case "StaticResource":
                    return FindResource(arguments[0].Trim());
                case "Binding":
                    Binding binding = new Binding();
                    foreach (string argument in arguments)
                    {
                        int equals = argument.IndexOf('=');
                        if (equals < 0 || argument.IndexOf('{') >= 0 && argument.IndexOf('{') < equals)
                        {
                            binding.Path = new PropertyPath(argument.Trim());
                            continue;
                        }
                        string key = argument.Substring(0, equals).Trim();
                        string raw = argument.Substring(equals + 1).Trim();
                        object value = raw.StartsWith("{") ? ParseExtension(raw) : raw.Trim('\'');
                        if (key == "Path")
                        {
                            value = new PropertyPath((string)value);
                        }
                        PropertyInfo property = typeof(Binding).GetProperty(key);
                        if (property == null)
                        {
                            throw new XamlParseException("Unknown binding property " + key);
                        }
                        property.SetValue(binding, Data.TypeConversion.ConvertTo(value, property.PropertyType));
                    }
                    return binding;
            }
            // Any other extension, such as TemplateBinding or RelativeSource, which Silverlight
            // reads, throws here.
            throw new XamlParseException("Unknown markup extension " + kind);
        }

        private static List<string> SplitArguments(string text)
        {
            List<string> arguments = new List<string>();
            int depth = 0;
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '{') depth++;
                else if (text[i] == '}') depth--;
                else if (text[i] == ',' && depth == 0)
                {
                    arguments.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            if (text.Trim().Length > 0)
            {
                arguments.Add(text.Substring(start));
            }
            return arguments;
        }
    }

    public class XamlParseException : Exception
    {
        public XamlParseException(string message) : base(message) { }
    }
}

namespace System.Windows
{
    [Markup.ContentProperty("Content")]
    public class DataTemplate : DependencyObject
    {
        internal XElement Content;
        internal Assembly Assembly;
        internal object[] Outer;
        internal object Root;

        public DependencyObject LoadContent()
        {
            return Content == null ? null : (DependencyObject)Markup.XamlLoader.LoadTemplate(Content, Assembly, Outer, Root);
        }
    }
}
