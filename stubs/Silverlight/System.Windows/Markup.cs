// Stand-in for Silverlight's XAML parser (System.Windows.Markup): ContentPropertyAttribute, and one
// plain object builder behind both XamlReader.Load and Application.LoadComponent. It makes the elements
// of the presentation namespace and of "clr-namespace:N;assembly=A", sets attributes as properties,
// attached properties through their static Set method, x:Name for FindName, an event attribute to the
// component's method, and hands child elements and text to the content property.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Xml;

namespace System.Windows.Markup
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }
    }

    public static class XamlReader
    {
        public static object Load(string xaml)
        {
            return XamlObjectBuilder.Build(new StringReader(xaml), null);
        }
    }

    internal static class XamlObjectBuilder
    {
        private const string PresentationNamespace = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        private const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Builds the markup's tree; a component, when given, is the object of the root element.
        /// </summary>
        internal static object Build(TextReader markup, object component)
        {
            XmlDocument document = new XmlDocument();
            document.Load(markup);
            return Build(document.DocumentElement, component, component, new Dictionary<string, object>());
        }

        /// <summary>
        /// The objects held by the content property of the given object.
        /// </summary>
        internal static IEnumerable ContentOf(object instance)
        {
            PropertyInfo property = ContentProperty(instance.GetType());
            object content = (property == null) ? null : property.GetValue(instance, null);
            IEnumerable list = content as IEnumerable;
            return (list != null && !(content is string)) ? list : new object[] { content };
        }

        private static object Build(XmlElement element, object instance, object component, Dictionary<string, object> names)
        {
            Type type = ResolveType(element.NamespaceURI, element.LocalName);
            if (instance == null)
            {
                instance = Activator.CreateInstance(type);
            }
            FrameworkElement frameworkElement = instance as FrameworkElement;
            if (frameworkElement != null && frameworkElement.Names == null)
            {
                frameworkElement.Names = names;
            }
            foreach (XmlAttribute attribute in element.Attributes)
            {
                // Among XAML-language attributes, only x:Name has an effect in this stub; x:Key
                // and the rest are dropped. In Silverlight, x:Key keys a resource dictionary
                // entry.
                if (attribute.NamespaceURI == XamlNamespace)
                {
                    if (attribute.LocalName == "Name")
                    {
                        names[attribute.Value] = instance;
                    }
                }
                else if (attribute.Prefix != "xmlns" && attribute.Name != "xmlns")
                {
                    SetAttribute(instance, type, attribute, component);
                }
            }
            foreach (XmlNode child in element.ChildNodes)
            {
                if (child is XmlElement && child.LocalName.StartsWith(type.Name + "."))
                {
                    // Property element, such as <Application.Resources>.
                    PropertyInfo property = type.GetProperty(child.LocalName.Substring(type.Name.Length + 1), Members);
                    foreach (XmlNode value in child.ChildNodes)
                    {
                        AddContent(instance, property, BuildContent(value, component, names));
                    }
                }
                else
                {
                    AddContent(instance, ContentProperty(type), BuildContent(child, component, names));
                }
            }
            return instance;
        }

        private static object BuildContent(XmlNode node, object component, Dictionary<string, object> names)
        {
            if (node is XmlElement)
            {
                return Build((XmlElement)node, null, component, names);
            }
            return (node is XmlText || node is XmlSignificantWhitespace) ? node.Value : null;
        }

        private static void AddContent(object instance, PropertyInfo property, object value)
        {
            if (value == null)
            {
                return;
            }
            if (property == null)
            {
                throw new XmlException(instance.GetType().Name + " holds no content");
            }
            if (typeof(IList).IsAssignableFrom(property.PropertyType))
            {
                // A null collection with a setter gets a new one, as XAML loaders do.
                IList list = (IList)property.GetValue(instance, null);
                if (list == null)
                {
                    list = (IList)Activator.CreateInstance(property.PropertyType);
                    property.SetValue(instance, list, null);
                }
                list.Add(value);
            }
            else
            {
                property.SetValue(instance, value, null);
            }
        }

        private static void SetAttribute(object instance, Type type, XmlAttribute attribute, object component)
        {
            string name = attribute.LocalName;
            int dot = name.IndexOf('.');
            if (dot > 0)
            {
                // Attached property: Owner.Property set through Owner.SetProperty(element, value).
                Type owner = ResolveType(attribute.NamespaceURI.Length > 0 ? attribute.NamespaceURI : PresentationNamespace, name.Substring(0, dot));
                MethodInfo setter = Member(owner.GetMethod("Set" + name.Substring(dot + 1), BindingFlags.Public | BindingFlags.Static), name);
                setter.Invoke(null, new object[] { instance, Convert(attribute.Value, setter.GetParameters()[1].ParameterType) });
                return;
            }
            EventInfo eventInfo = type.GetEvent(name);
            if (eventInfo != null)
            {
                // With no component, as for XamlReader.Load, an event attribute fails here with an
                // XmlException about an unknown member. Silverlight's XamlReader.Load also refuses
                // event attributes, but raises XamlParseException.
                MethodInfo handler = Member(component == null ? null : component.GetType().GetMethod(attribute.Value, Members), attribute.Value);
                eventInfo.AddEventHandler(instance, Delegate.CreateDelegate(eventInfo.EventHandlerType, component, handler));
                return;
            }
            PropertyInfo property = Member(type.GetProperty(name, Members), name);
            property.SetValue(instance, Convert(attribute.Value, property.PropertyType), null);
        }

        private static T Member<T>(T member, string name) where T : class
        {
            if (member == null)
            {
                throw new XmlException("Unknown member " + name);
            }
            return member;
        }

        private static object Convert(string value, Type type)
        {
            // "{}" escapes a value that would otherwise be read as a markup extension.
            if (value.StartsWith("{}"))
            {
                value = value.Substring(2);
            }
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
        }

        private static Type ResolveType(string xmlNamespace, string name)
        {
            if (xmlNamespace == PresentationNamespace)
            {
                foreach (Type type in typeof(XamlObjectBuilder).Assembly.GetExportedTypes())
                {
                    if (type.Name == name)
                    {
                        return type;
                    }
                }
            }
            else if (xmlNamespace.StartsWith("clr-namespace:"))
            {
                // clr-namespace:Namespace;assembly=Assembly
                string[] parts = xmlNamespace.Substring("clr-namespace:".Length).Split(';');
                Type type = Assembly.Load(parts[1].Substring("assembly=".Length)).GetType(parts[0] + "." + name);
                if (type != null)
                {
                    return type;
                }
            }
            // Unknown elements and members raise XmlException in this stub, where Silverlight
            // raises XamlParseException.
            throw new XmlException("Unknown element " + xmlNamespace + ":" + name);
        }

        private static PropertyInfo ContentProperty(Type type)
        {
            ContentPropertyAttribute attribute = (ContentPropertyAttribute)Attribute.GetCustomAttribute(type, typeof(ContentPropertyAttribute), true);
            return (attribute == null) ? null : type.GetProperty(attribute.Name, Members);
        }
    }
}
