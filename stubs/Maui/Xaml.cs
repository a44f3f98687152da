// Stand-in for .NET MAUI's XAML loader (Microsoft.Maui.Controls.Xaml): InitializeComponent, made by Maui.targets, builds
// the view's element tree from its .xaml (embedded as "x:Class.xaml"). What has no stand-in is skipped: attached and
// unknown properties, markup extensions ({StaticResource}, {OnPlatform}, {AppThemeBinding}), unknown elements.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls.Xaml;

public static class Extensions
{
    public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType) where TXaml : Element
    {
        using var xaml = callingType.Assembly.GetManifestResourceStream(callingType.FullName + ".xaml")!;
        new Loader(view, callingType).Fill(view, XElement.Load(xaml));
        return view;
    }

    /// <summary>Loads one .xaml into its root (the view) whose class, callingType, has the event handlers.</summary>
    sealed class Loader(Element root, Type callingType)
    {
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2009/xaml";

        public void Fill(object target, XElement xml)
        {
            foreach (var attribute in xml.Attributes()) Set(target, attribute);
            foreach (var child in xml.Elements())
            {
                int dot = child.Name.LocalName.IndexOf('.');
                if (dot < 0)
                {
                    if (Create(child) is not View view) continue;
                    if (target is Layout layout) layout.Children.Add(view);
                    else target.GetType().GetProperty("Content")?.SetValue(target, view);
                }
                else if (target.GetType().GetProperty(child.Name.LocalName[(dot + 1)..]) is { } property)
                {
                    foreach (var item in child.Elements().Select(Create).OfType<object>())
                    {
                        if (property.GetValue(target) is IList list && item is not IList) list.Add(item);
                        else property.SetValue(target, item);
                    }
                }
            }
        }

        object? Create(XElement xml)
        {
            if (xml.Name == X + "Array") return xml.Elements().Select(item => (object)item.Value).ToList();
            if (Resolve(xml.Name) is not { } type) return null;
            var created = Activator.CreateInstance(type)!;
            Fill(created, xml);
            return created;
        }

        Type? Resolve(XName name)
        {
            string ns = name.NamespaceName;
            // Anything after the first ';' (such as assembly=) is dropped, so clr-namespace types
            // are looked up only in the calling view's assembly, whereas MAUI loads the named
            // assembly.
            if (ns.StartsWith("clr-namespace:")) return callingType.Assembly.GetType(ns[14..].Split(';')[0] + "." + name.LocalName);
            return typeof(Element).Assembly.GetTypes().FirstOrDefault(t => t.Name == name.LocalName && ns switch
            {
                "http://schemas.microsoft.com/dotnet/2021/maui" => t.Namespace == "Microsoft.Maui.Controls",
                "http://schemas.microsoft.com/dotnet/2022/maui/toolkit" => t.Namespace!.StartsWith("CommunityToolkit.Maui"),
                _ => false,
            });
        }

        void Set(object target, XAttribute attribute)
        {
            string name = attribute.Name.LocalName;
            if (attribute.Name == X + "Name") root.Names[attribute.Value] = target;
            else if (attribute.IsNamespaceDeclaration || attribute.Name.Namespace != XNamespace.None || name.Contains('.') || attribute.Value.StartsWith('{')) { }
            else if (target.GetType().GetEvent(name) is { } e)
            {
                var handler = callingType.GetMethod(attribute.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!;
                e.AddEventHandler(target, Delegate.CreateDelegate(e.EventHandlerType!, root, handler));
            }
            else if (target.GetType().GetProperty(name) is { CanWrite: true } property && Convert(attribute.Value, property.PropertyType) is { } value)
            {
                property.SetValue(target, value);
            }
        }

        static object? Convert(string text, Type type)
        {
            try
            {
                if (type.IsAssignableFrom(typeof(string))) return text;
                if (type.IsEnum) return Enum.Parse(type, text);
                if (type == typeof(Color)) return Color.Parse(text);
                if (type == typeof(Brush)) return new SolidColorBrush(Color.Parse(text));
                return System.Convert.ChangeType(text, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return null;    // text the property cannot take is skipped
            }
        }
    }
}
