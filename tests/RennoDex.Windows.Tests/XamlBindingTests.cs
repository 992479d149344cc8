/*
 * Checks without loading WPF that the {Binding} paths in MainWindow.xaml name public properties.
 * Walk descends the parsed XAML carrying the current data-context type: a DataTemplate switches it
 * to the type named by its DataType, and a DataContext binding switches it to the type its path
 * resolves to. BindingPath pulls a checkable path out of an attribute value, using SplitArguments
 * to split the markup extension's arguments, and Check follows each dotted segment by reflection
 * through Property, adding a message to the list that the test requires to be empty.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using RennoDex.Windows.ViewModels;

namespace RennoDex.Windows.Tests;

public class XamlBindingTests
{
    [Fact]
    public void MainWindowBindingsNamePublicProperties()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "src", "RennoDex.Windows.csproj"))) root = root.Parent!;
        var bad = BadBindings(File.ReadAllText(Path.Combine(root.FullName, "src", "MainWindow.xaml")), typeof(MainViewModel));
        Assert.True(bad.Count == 0, "Bindings naming no public property:\n" + string.Join("\n", bad));
    }

    internal static List<string> BadBindings(string xaml, Type context)
    {
        var bad = new List<string>();
        // SetLineInfo is needed so Check can cast elements to IXmlLineInfo and say where each bad
        // binding is.
        Walk(XElement.Parse(xaml, LoadOptions.SetLineInfo), context, bad);
        return bad;
    }

    static void Walk(XElement element, Type? context, List<string> bad)
    {
        // Matched by suffix, so HierarchicalDataTemplate counts too; a DataType that cannot be
        // resolved sets the context to null, and bindings inside are then reported as unknown.
        if (element.Name.LocalName.EndsWith("DataTemplate")) context = TemplateType(element);
        var dataContext = element.Attribute("DataContext");
        // DataContext is resolved against the outer context first, and its result becomes the
        // context for this element's other attributes and its children.
        if (dataContext is not null && BindingPath(dataContext.Value) is { } contextPath)
            context = Check(element, context, contextPath, bad);
        foreach (var attribute in element.Attributes())
            if (attribute != dataContext && BindingPath(attribute.Value) is { } path) Check(element, context, path, bad);
        foreach (var child in element.Elements()) Walk(child, context, bad);
    }

    static Type? TemplateType(XElement template)
    {
        // Takes the last prefix:Type pair, so both "p:Item" and "{x:Type p:Item}" give prefix p
        // and name Item.
        var match = Regex.Match(template.Attribute("DataType")?.Value ?? "", @"(\w+):([\w]+)\s*\}?$");
        var ns = match.Success ? template.GetNamespaceOfPrefix(match.Groups[1].Value)?.NamespaceName ?? "" : "";
        if (!ns.StartsWith("clr-namespace:")) return null;
        // For "clr-namespace:A.B;assembly=C" this gives ["A.B", "C"] and the name A.B.Item; the
        // view-model assembly is searched first, then the named one.
        var parts = ns["clr-namespace:".Length..].Split(";assembly=");
        var name = parts[0] + "." + match.Groups[2].Value;
        return typeof(MainViewModel).Assembly.GetType(name) ?? (parts.Length > 1 ? Type.GetType(name + ", " + parts[1]) : null);
    }

    /// <summary>The path of a {Binding} checked against the data context, or null for none to check.</summary>
    static string? BindingPath(string value)
    {
        // The lookahead needs a space or closing brace after Binding, so {Binding} and {Binding
        // Name} match but {BindingX} does not; Singleline lets arguments span lines.
        var match = Regex.Match(value.Trim(), @"^\{Binding(?=[\s}])(.*)\}$", RegexOptions.Singleline);
        if (!match.Success) return null;
        var path = "";
        foreach (var part in SplitArguments(match.Groups[1].Value))
        {
            var equals = part.IndexOf('=');
            var key = equals < 0 ? "" : part[..equals].Trim();
            // Bindings to another element or source do not use the data context, so they are
            // skipped.
            if (key is "ElementName" or "RelativeSource" or "Source") return null;
            // A positional argument and Path= both set the path; if several appear, the last one
            // wins.
            if (key is "" or "Path") path = part[(equals + 1)..].Trim();
        }
        // An empty path, "." (the context itself) and attached-property paths in parentheses are
        // left unchecked.
        return path is "" or "." || path.Contains('(') ? null : path;
    }

    static IEnumerable<string> SplitArguments(string text)
    {
        int depth = 0, start = 0;
        var quoted = false;
        // Going one past the end with an assumed comma flushes the final argument.
        for (var i = 0; i <= text.Length; i++)
        {
            var c = i < text.Length ? text[i] : ',';
            // Commas inside quotes or nested braces, as in Converter={StaticResource X}, stay
            // within one argument.
            if (c == '\'') quoted = !quoted;
            else if (!quoted && c == '{') depth++;
            else if (!quoted && c == '}') depth--;
            else if (!quoted && depth == 0 && c == ',')
            {
                if (text[start..i].Trim() is { Length: > 0 } part) yield return part;
                start = i + 1;
            }
        }
    }

    /// <summary>Reports a path that names no public property; returns its type, or null where that is unknown.</summary>
    static Type? Check(XElement element, Type? context, string path, List<string> bad)
    {
        var line = ((IXmlLineInfo)element).LineNumber;
        if (context is null)
        {
            bad.Add($"line {line}: {path}: data context unknown (give the DataTemplate a DataType)");
            return null;
        }
        var type = context;
        foreach (var segment in path.Split('.'))
        {
            // For Items[0] the name Items is looked up first; a bare [0] has an empty name and
            // skips the lookup.
            var name = segment.Split('[')[0].Trim();
            if (name.Length > 0)
            {
                if (Property(type, name) is not { } property)
                {
                    bad.Add($"line {line}: {path}: {type.Name} has no public property {name}");
                    return null;
                }
                type = property.PropertyType;
            }
            // An indexer moves to the type's Item property; without one the path cannot be
            // followed and is left unchecked.
            if (segment.Contains('[') && Property(type, "Item")?.PropertyType is { } item) type = item;
            else if (segment.Contains('[')) return null;
            // Past an object-typed member nothing more is known, so the rest of the path goes
            // unchecked.
            if (type == typeof(object)) return null;
        }
        return type;
    }

    /// <summary>
    /// GetProperties on an interface leaves out members of its base interfaces, so those are added.
    /// </summary>
    static PropertyInfo? Property(Type type, string name) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Concat(type.IsInterface ? type.GetInterfaces().SelectMany(i => i.GetProperties()) : [])
            .FirstOrDefault(p => p.Name == name);
}
