// Part of the stand-in for the WinUI XAML compiler on non-Windows builds (see XamlCodeGenerator.cs):
// reads one .xaml file and resolves its types, members, names, handlers and x:Bind through the
// Compilation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;

namespace XamlCodeGen;

/// <summary>
/// Read parses one .xaml file with line info and returns null on unreadable XML, a missing x:Class
/// or an unresolved root type; otherwise Walk visits every element. An element with an x:Name,
/// handler or x:Bind outside templates and styles gets one XamlConnection, id 1 for the root and 2
/// upward for the rest. Types, members and handlers resolve through the Compilation, and each
/// failure is reported at its .xaml line.
/// </summary>
internal sealed class XamlConnection(int id, int line, INamedTypeSymbol type)
{
    public int Id { get; } = id;
    public int Line { get; } = line;
    public INamedTypeSymbol Type { get; } = type;
    public string? FieldName { get; set; }
    public List<(string Event, string Handler)> Events { get; } = [];
}

/// <summary>One TwoWay x:Bind: the target element's property and the source path below the class.</summary>
internal sealed record XamlBinding(
    XamlConnection Target,
    string TargetProperty,
    string? TargetDependencyProperty,
    string SourcePath,
    string? SourceOwnerPath,
    string? SourceDependencyProperty,
    string ToTarget,
    string ToSource);

internal sealed class XamlPage
{
    private const string PresentationNamespace = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
    private const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";

    // The CLR namespaces the default XML namespace covers, in lookup order.
    private static readonly string[] DefaultNamespaces =
    [
        "Microsoft.UI.Xaml.Controls",
        "Microsoft.UI.Xaml.Controls.Primitives",
        "Microsoft.UI.Xaml.Shapes",
        "Microsoft.UI.Xaml.Documents",
        "Microsoft.UI.Xaml.Media",
        "Microsoft.UI.Xaml.Media.Animation",
        "Microsoft.UI.Xaml.Media.Imaging",
        "Microsoft.UI.Xaml.Media.Media3D",
        "Microsoft.UI.Xaml.Automation",
        "Microsoft.UI.Xaml.Input",
        "Microsoft.UI.Xaml.Data",
        "Microsoft.UI.Xaml.Navigation",
        "Microsoft.UI.Xaml",
    ];

    private static readonly Regex BindPath = new(@"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)*$");

    private readonly AdditionalText _file;
    private readonly SourceText _text;
    private readonly Compilation _compilation;
    private readonly Action<Diagnostic> _report;
    private readonly Dictionary<string, ITypeSymbol> _names = new(StringComparer.Ordinal);
    private int _nextId = 2;

    private XamlPage(AdditionalText file, SourceText text, Compilation compilation, Action<Diagnostic> report)
    {
        _file = file;
        _text = text;
        _compilation = compilation;
        _report = report;
    }

    public string ClassNamespace { get; private set; } = "";
    public string ClassName { get; private set; } = "";
    /// <summary>The x:Class type as the code-behind declares it; null when no code-behind is compiled.</summary>
    public INamedTypeSymbol? ClassSymbol { get; private set; }
    public INamedTypeSymbol RootType { get; private set; } = null!;
    public string RelativePath { get; private set; } = "";
    public string HintName => RelativePath.Replace('/', '_').Replace('\\', '_') + ".g.cs";
    public bool IsApplication => DerivesFrom(RootType, "Microsoft.UI.Xaml.Application");
    public bool IsWindow => DerivesFrom(RootType, "Microsoft.UI.Xaml.Window");
    public List<XamlConnection> Connections { get; } = [];
    public List<XamlBinding> Bindings { get; } = [];
    public HashSet<INamedTypeSymbol> OwnElementTypes { get; } = new(SymbolEqualityComparer.Default);

    public static XamlPage? Read(
        AdditionalText file,
        string projectDir,
        Compilation compilation,
        Action<Diagnostic> report,
        CancellationToken cancellationToken)
    {
        var text = file.GetText(cancellationToken);
        if (text is null)
        {
            return null;
        }

        var page = new XamlPage(file, text, compilation, report);
        XDocument document;
        try
        {
            document = XDocument.Parse(text.ToString(), LoadOptions.SetLineInfo);
        }
        catch (XmlException exception)
        {
            report(Diagnostic.Create(
                XamlDiagnostics.InvalidXaml,
                page.At(exception.LineNumber, exception.LinePosition, 1),
                exception.Message));
            return null;
        }

        var root = document.Root!;
        var xClass = root.Attribute(XName.Get("Class", XamlNamespace))?.Value;
        if (string.IsNullOrWhiteSpace(xClass))
        {
            // A loose resource dictionary: no code-behind to generate.
            return null;
        }

        var rootType = page.ResolveType(root.Name.Namespace, root.Name.LocalName, root);
        if (rootType is null)
        {
            return null;
        }

        var dot = xClass!.LastIndexOf('.');
        page.ClassNamespace = dot < 0 ? "" : xClass.Substring(0, dot);
        page.ClassName = xClass.Substring(dot + 1);
        page.ClassSymbol = compilation.GetTypeByMetadataName(xClass);
        page.RootType = rootType;
        page.RelativePath = file.Path.StartsWith(projectDir, StringComparison.Ordinal) && projectDir.Length > 0
            ? file.Path.Substring(projectDir.Length).Replace('\\', '/')
            : System.IO.Path.GetFileName(file.Path);
        page.Walk(root, rootType, inNameScope: true);
        return page;
    }

    /// <summary>
    /// Visits an element: its type, attributes (names, events, x:Bind, unknown members) and children.
    /// Names inside templates and styles belong to their own name scope and give no field.
    /// </summary>
    private void Walk(XElement element, INamedTypeSymbol? knownType, bool inNameScope)
    {
        var localName = element.Name.LocalName;
        var dot = localName.IndexOf('.');
        if (dot > 0)
        {
            // A property element such as <Grid.RowDefinitions> or <VisualStateManager.VisualStateGroups>.
            var owner = ResolveType(element.Name.Namespace, localName.Substring(0, dot), element);
            var member = localName.Substring(dot + 1);
            if (owner is not null && FindMember(owner, member) is not IPropertySymbol && !IsAttachable(owner, member))
            {
                Report(XamlDiagnostics.UnknownMember, element, localName.Length, member, owner.ToDisplayString());
            }

            foreach (var child in element.Elements())
            {
                Walk(child, null, inNameScope);
            }

            return;
        }

        var type = knownType ?? ResolveType(element.Name.Namespace, localName, element);
        if (type is not null && SymbolEqualityComparer.Default.Equals(type.ContainingAssembly, _compilation.Assembly))
        {
            OwnElementTypes.Add(type);
        }

        XamlConnection? connection = null;
        XamlConnection Connection() => connection ??= AddConnection(element, type!);
        foreach (var attribute in element.Attributes())
        {
            if (attribute.IsNamespaceDeclaration)
            {
                continue;
            }

            var name = attribute.Name.LocalName;
            var isName = attribute.Name.NamespaceName == XamlNamespace
                ? name == "Name"
                : attribute.Name.NamespaceName.Length == 0 && name == "Name";
            // x:Class, x:Key, ... and design-time (d:, mc:) attributes; attached properties such as
            // Grid.Row name their owner type and are left to the runtime.
            if (!isName && (attribute.Name.NamespaceName.Length != 0 || name.Contains('.')))
            {
                continue;
            }

            if (type is null)
            {
                continue;
            }

            if (isName)
            {
                if (inNameScope)
                {
                    DeclareName(attribute, Connection());
                }

                continue;
            }

            switch (FindMember(type, name))
            {
                case IEventSymbol @event:
                    AddHandler(attribute, @event, inNameScope ? Connection() : null);
                    break;
                case IPropertySymbol property:
                    if (attribute.Value.TrimStart().StartsWith("{x:Bind", StringComparison.Ordinal))
                    {
                        AddBinding(attribute, property, inNameScope ? Connection() : null);
                    }

                    break;
                default:
                    Report(XamlDiagnostics.UnknownMember, attribute, name.Length, name, type.ToDisplayString());
                    break;
            }
        }

        var childScope = inNameScope && (type is null
            || (!DerivesFrom(type, "Microsoft.UI.Xaml.FrameworkTemplate") && !DerivesFrom(type, "Microsoft.UI.Xaml.Style")));
        foreach (var child in element.Elements())
        {
            Walk(child, null, childScope);
        }
    }

    private XamlConnection AddConnection(XElement element, INamedTypeSymbol type)
    {
        var id = element.Parent is null ? 1 : _nextId++;
        var connection = new XamlConnection(id, ((IXmlLineInfo)element).LineNumber, type);
        Connections.Add(connection);
        return connection;
    }

    /// <summary>A duplicate name gives a duplicate field, which the C# compiler rejects.</summary>
    private void DeclareName(XAttribute attribute, XamlConnection connection)
    {
        _names[attribute.Value] = connection.Type;
        connection.FieldName = attribute.Value;
    }

    private void AddHandler(XAttribute attribute, IEventSymbol @event, XamlConnection? connection)
    {
        // Handlers inside templates and styles are reported and not wired here, whereas the WinUI
        // XAML compiler wires handlers on elements inside a DataTemplate.
        if (connection is null)
        {
            Report(XamlDiagnostics.Unsupported, attribute, attribute.Name.LocalName.Length,
                $"Event '{@event.Name}' inside a template or style is not supported by this stand-in");
            return;
        }

        var handler = attribute.Value.Trim();
        if (ClassSymbol is null || !HasMethod(ClassSymbol, handler))
        {
            Report(XamlDiagnostics.MissingHandler, attribute, attribute.Name.LocalName.Length,
                ClassNamespace + "." + ClassName, handler, @event.Name);
            return;
        }

        connection.Events.Add((@event.Name, handler));
    }

    /// <summary>
    /// {x:Bind Path, Mode=TwoWay} (the form the project uses) with a dotted path of fields/properties
    /// from the class; the first step may be a field this XAML declares with x:Name.
    /// </summary>
    private void AddBinding(XAttribute attribute, IPropertySymbol targetProperty, XamlConnection? connection)
    {
        void Unsupported(string what) => Report(XamlDiagnostics.Unsupported, attribute,
            attribute.Name.LocalName.Length, $"x:Bind {what} is not supported by this stand-in");

        var body = attribute.Value.Trim();
        if (connection is null || !body.EndsWith("}", StringComparison.Ordinal))
        {
            Unsupported("inside a template or style, or without a closing brace,");
            return;
        }

        string? path = null;
        var twoWay = false;
        foreach (var part in body.Substring(7, body.Length - 8).Split(',').Select(static part => part.Trim()))
        {
            var equals = part.IndexOf('=');
            var key = equals < 0 ? "Path" : part.Substring(0, equals).Trim();
            var value = equals < 0 ? part : part.Substring(equals + 1).Trim();
            if (key == "Path" && path is null)
            {
                path = value;
            }
            else if (key == "Mode" && value == "TwoWay")
            {
                twoWay = true;
            }
            else
            {
                // Any option but Path and Mode=TwoWay, such as Converter, FallbackValue or
                // TargetNullValue, is reported here, while the WinUI XAML compiler accepts these
                // x:Bind options.
                Unsupported($"option '{part}'");
                return;
            }
        }

        // A binding without Mode=TwoWay fails here, whereas the WinUI XAML compiler takes OneTime
        // as the x:Bind default and also accepts OneWay; function calls and casts in the path,
        // which it supports, fail the BindPath match.
        if (path is null || !BindPath.IsMatch(path) || !twoWay)
        {
            Unsupported(twoWay ? $"path '{path}'" : "without Mode=TwoWay");
            return;
        }

        var steps = path.Split('.');
        ITypeSymbol? owner = null;
        ITypeSymbol? current = _names.TryGetValue(steps[0], out var named) ? named : MemberType(ClassSymbol, steps[0]);
        for (var i = 1; i < steps.Length && current is not null; i++)
        {
            owner = current;
            current = MemberType(current, steps[i]);
        }

        if (current is null)
        {
            Report(XamlDiagnostics.UnknownMember, attribute, attribute.Name.LocalName.Length,
                path, ClassNamespace + "." + ClassName);
            return;
        }

        var targetDp = DependencyProperty(connection.Type, targetProperty.Name);
        if (targetDp is null)
        {
            Unsupported($"TwoWay to '{targetProperty.Name}', which is not a dependency property,");
            return;
        }

        var ownerPath = steps.Length > 1 ? string.Join(".", steps.Take(steps.Length - 1)) : null;
        var sourceDp = owner is not null ? DependencyProperty(owner, steps[steps.Length - 1]) : null;
        var source = "this.dataRoot." + path;
        var target = $"this.obj{connection.Id}.{targetProperty.Name}";
        Bindings.Add(new XamlBinding(
            connection,
            targetProperty.Name,
            targetDp,
            path,
            ownerPath,
            sourceDp,
            Convert(attribute, current, targetProperty.Type, source),
            Convert(attribute, targetProperty.Type, current, target)));
    }

    private string Convert(XAttribute attribute, ITypeSymbol from, ITypeSymbol to, string expression)
    {
        var conversion = _compilation.ClassifyCommonConversion(from, to);
        if (conversion.IsImplicit)
        {
            return expression;
        }

        if (!conversion.Exists)
        {
            Report(XamlDiagnostics.Unsupported, attribute, attribute.Name.LocalName.Length,
                $"x:Bind cannot convert '{from.ToDisplayString()}' to '{to.ToDisplayString()}'");
        }

        return $"({to.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat)}){expression}";
    }

    private INamedTypeSymbol? ResolveType(XNamespace xmlNamespace, string name, IXmlLineInfo where)
    {
        var uri = xmlNamespace.NamespaceName;
        // Of the XAML intrinsic types only x:Double resolves here; others such as x:String,
        // x:Int32 or x:Boolean give UnknownType, though the WinUI XAML compiler knows them.
        IEnumerable<string> candidates = uri == PresentationNamespace
            ? DefaultNamespaces.Select(ns => ns + "." + name)
            : uri.StartsWith("using:", StringComparison.Ordinal)
                ? [uri.Substring(6) + "." + name]
                // x:Double, the one XAML intrinsic type the project uses.
                : uri == XamlNamespace && name == "Double"
                    ? ["System.Double"]
                    : [];
        foreach (var candidate in candidates)
        {
            if (_compilation.GetTypeByMetadataName(candidate) is { } type)
            {
                return type;
            }
        }

        Report(XamlDiagnostics.UnknownType, where, name.Length, name, uri);
        return null;
    }

    private static IEnumerable<ITypeSymbol> SelfAndBases(ITypeSymbol? type)
    {
        for (var current = type; current is not null; current = current.BaseType)
        {
            yield return current;
        }
    }

    private static ISymbol? FindMember(ITypeSymbol? type, string name) => SelfAndBases(type)
        .SelectMany(current => current.GetMembers(name))
        .FirstOrDefault(static member => !member.IsStatic && member is IPropertySymbol or IEventSymbol or IFieldSymbol);

    private static ITypeSymbol? MemberType(ITypeSymbol? type, string name) => FindMember(type, name) switch
    {
        IPropertySymbol property => property.Type,
        IFieldSymbol field => field.Type,
        _ => null,
    };

    /// <summary>An attached property: the owner has a static Get{name} accessor.</summary>
    private static bool IsAttachable(ITypeSymbol owner, string name) => SelfAndBases(owner)
        .Any(current => current.GetMembers("Get" + name).Any(static member => member.IsStatic && member is IMethodSymbol));

    private static bool HasMethod(ITypeSymbol type, string name) => SelfAndBases(type)
        .Any(current => current.GetMembers(name).Any(static member => member is IMethodSymbol { IsStatic: false }));

    /// <summary>The static {name}Property of the type or a base, written as Owner.{name}Property.</summary>
    private static string? DependencyProperty(ITypeSymbol type, string name) =>
        SelfAndBases(type).FirstOrDefault(current => current.GetMembers(name + "Property").Any(static member => member.IsStatic))
            is { } owner
            ? owner.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat) + "." + name + "Property"
            : null;

    private static bool DerivesFrom(ITypeSymbol? type, string metadataName) =>
        SelfAndBases(type).Any(current => current.ToDisplayString() == metadataName);

    private void Report(DiagnosticDescriptor descriptor, IXmlLineInfo where, int length, params object[] arguments) =>
        _report(Diagnostic.Create(descriptor, At(where.LineNumber, where.LinePosition, length), arguments));

    private Location At(int line, int column, int length)
    {
        var start = new LinePosition(Math.Max(line - 1, 0), Math.Max(column - 1, 0));
        var end = new LinePosition(start.Line, start.Character + length);
        var span = new TextSpan(0, 0);
        if (start.Line < _text.Lines.Count)
        {
            var textLine = _text.Lines[start.Line];
            var from = Math.Min(textLine.Start + start.Character, textLine.End);
            span = TextSpan.FromBounds(from, Math.Min(from + length, textLine.End));
        }

        return Location.Create(_file.Path, span, new LinePositionSpan(start, end));
    }
}
