// Stand-in for Silverlight's HTML bridge (System.Windows.Browser): the hosting page as a tree of
// elements with script properties, which the host fills through CreateElement, Id, SetProperty and
// Body.AppendChild. No script engine runs here: Window.Eval writes the script to the standard error,
// where a browser's console would show what it throws.
using System.Collections.Generic;

namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        private static readonly HtmlDocument document = new HtmlDocument();
        private static readonly HtmlWindow window = new HtmlWindow();

        public static HtmlDocument Document
        {
            get { return document; }
        }

        public static HtmlWindow Window
        {
            get { return window; }
        }
    }

    public class ScriptObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object GetProperty(string name)
        {
            object value;
            this.properties.TryGetValue(name, out value);
            return value;
        }

        public void SetProperty(string name, object value)
        {
            this.properties[name] = value;
        }
    }

    public class HtmlElement : ScriptObject
    {
        private readonly List<HtmlElement> children = new List<HtmlElement>();

        internal HtmlElement()
        {
        }

        public string Id { get; set; }

        public void AppendChild(HtmlElement element)
        {
            this.children.Add(element);
        }

        public void RemoveChild(HtmlElement element)
        {
            this.children.Remove(element);
        }

        internal HtmlElement Find(string id)
        {
            if (this.Id == id)
            {
                return this;
            }
            foreach (HtmlElement child in this.children)
            {
                HtmlElement found = child.Find(id);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public class HtmlDocument : ScriptObject
    {
        private readonly HtmlElement body = new HtmlElement();

        internal HtmlDocument()
        {
        }

        public HtmlElement Body
        {
            get { return this.body; }
        }

        /// <summary>
        /// A new element, not yet in the page; the tag name only tells the browser what to draw.
        /// </summary>
        public HtmlElement CreateElement(string tagName)
        {
            return new HtmlElement();
        }

        public HtmlElement GetElementById(string id)
        {
            return this.body.Find(id);
        }
    }

    public class HtmlWindow : ScriptObject
    {
        internal HtmlWindow()
        {
        }

        public object Eval(string code)
        {
            Console.Error.WriteLine(code);
            return null;
        }
    }
}
