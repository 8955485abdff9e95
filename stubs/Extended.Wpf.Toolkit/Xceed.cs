// Stand-in for the Extended.Wpf.Toolkit package (Xceed AvalonDock and Xceed.Wpf.Toolkit), which is
// not served here; on Windows MinoNia takes the real package. Only what MinoNia uses: DockingManager
// is a plain WPF Control that holds a layout tree (no docking UI); the layout classes keep their
// children, titles and ids; XmlLayoutSerializer writes that tree as XML and reads it back, moving the
// panes already in the layout into place by ContentId; MessageBox.Show hands on to WPF's MessageBox;
// ColorPicker is a Control holding its SelectedColor (no picker UI).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml.Linq;
using Xceed.Wpf.AvalonDock.Layout;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/avalondock", "Xceed.Wpf.AvalonDock")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/avalondock", "Xceed.Wpf.AvalonDock.Layout")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.AvalonDock
{
    [ContentProperty("Layout")]
    public class DockingManager : Control
    {
        public LayoutRoot Layout { get; set; } = new LayoutRoot();
    }
}

namespace Xceed.Wpf.AvalonDock.Layout
{
    public abstract class LayoutElement
    {
        internal LayoutElement Parent;

        internal virtual IList ChildList => null;
    }

    [ContentProperty("Children")]
    public abstract class LayoutGroup<T> : LayoutElement where T : LayoutElement
    {
        protected LayoutGroup()
        {
            Children.CollectionChanged += (sender, e) =>
            {
                foreach (T child in e.NewItems ?? new T[0]) child.Parent = this;
            };
        }

        public ObservableCollection<T> Children { get; } = new ObservableCollection<T>();

        internal override IList ChildList => Children;
    }

    public class LayoutRoot : LayoutGroup<LayoutPanel>
    {
    }

    public class LayoutPanel : LayoutGroup<LayoutElement>
    {
    }

    public class LayoutDocumentPane : LayoutGroup<LayoutContent>
    {
    }

    public class LayoutAnchorablePane : LayoutGroup<LayoutAnchorable>
    {
    }

    [ContentProperty("Content")]
    public abstract class LayoutContent : LayoutElement
    {
        private bool isSelected;

        public string Title { get; set; }

        public object Content { get; set; }

        public string ContentId { get; set; }

        public bool CanClose { get; set; } = true;

        public bool IsActive { get; set; }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected == value) return;
                isSelected = value;
                IsSelectedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler IsSelectedChanged;
    }

    public class LayoutAnchorable : LayoutContent
    {
        public bool CanHide { get; set; } = true;

        /// <summary>Takes the anchorable out of its pane.</summary>
        public void Hide(bool cancelable)
        {
            Parent?.ChildList.Remove(this);
            Parent = null;
        }
    }

    public static class LayoutExtensions
    {
        public static IEnumerable<LayoutElement> Descendents(this LayoutElement element)
        {
            foreach (LayoutElement child in element.ChildList ?? new LayoutElement[0])
            {
                yield return child;
                foreach (LayoutElement descendent in child.Descendents()) yield return descendent;
            }
        }
    }
}

namespace Xceed.Wpf.AvalonDock.Layout.Serialization
{
    public class XmlLayoutSerializer
    {
        private readonly DockingManager manager;

        public XmlLayoutSerializer(DockingManager manager)
        {
            this.manager = manager;
        }

        public void Serialize(TextWriter writer)
        {
            ToXml(manager.Layout).Save(writer);
        }

        /// <summary>
        /// Builds the layout the XML describes. A content is the one with the same ContentId in the
        /// current layout; one that the current layout lacks is left out.
        /// </summary>
        public void Deserialize(TextReader reader)
        {
            XElement xml = XElement.Load(reader);
            Dictionary<string, LayoutContent> contents = manager.Layout.Descendents().OfType<LayoutContent>()
                .Where(c => c.ContentId != null).ToDictionary(c => c.ContentId);
            manager.Layout = (LayoutRoot)FromXml(xml, contents);
        }

        private static XElement ToXml(LayoutElement element)
        {
            // AvalonDock's file names the root's panel RootPanel.
            XElement xml = new XElement(element.Parent is LayoutRoot ? "RootPanel" : element.GetType().Name);
            if (element is LayoutContent content)
            {
                xml.SetAttributeValue("ContentId", content.ContentId);
                xml.SetAttributeValue("Title", content.Title);
                xml.SetAttributeValue("IsSelected", content.IsSelected);
            }
            foreach (LayoutElement child in element.ChildList ?? new LayoutElement[0]) xml.Add(ToXml(child));
            return xml;
        }

        private static LayoutElement FromXml(XElement xml, Dictionary<string, LayoutContent> contents)
        {
            if (xml.Attribute("ContentId") != null)
            {
                if (!contents.TryGetValue((string)xml.Attribute("ContentId"), out LayoutContent content)) return null;
                content.IsSelected = (bool?)xml.Attribute("IsSelected") ?? false;
                return content;
            }
            string name = xml.Name.LocalName == "RootPanel" ? nameof(LayoutPanel) : xml.Name.LocalName;
            Type type = typeof(LayoutElement).Assembly.GetType(typeof(LayoutElement).Namespace + "." + name);
            // The sides, floating windows and hidden list of AvalonDock's file hold nothing here.
            if (type == null) return null;
            LayoutElement element = (LayoutElement)Activator.CreateInstance(type);
            foreach (XElement childXml in xml.Elements())
            {
                LayoutElement child = FromXml(childXml, contents);
                if (child != null) element.ChildList.Add(child);
            }
            return element;
        }
    }
}

namespace Xceed.Wpf.Toolkit
{
    public class MessageBox : Control
    {
        public static MessageBoxResult Show(string messageText)
        {
            return System.Windows.MessageBox.Show(messageText);
        }
    }

    public class ColorPicker : Control
    {
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register("SelectedColor", typeof(Color?), typeof(ColorPicker));

        public Color? SelectedColor
        {
            get { return (Color?)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }
    }
}
