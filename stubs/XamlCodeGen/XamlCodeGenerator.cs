// Stand-in for the WinUI XAML compiler on non-Windows builds.
//
// The real XAML compiler (XamlCompiler.exe and its net6.0 MSBuild task) reads metadata through a
// Windows COM API, so it cannot run on Linux. NativeAotPlayer.App switches it off there and passes its
// .xaml files to this Roslyn source generator as AdditionalFiles. For each .xaml with x:Class it emits
// the code-behind half the XAML compiler would give: a field per x:Name, InitializeComponent loading
// the markup from its ms-appx URI, IComponentConnector.Connect assigning those fields and subscribing
// the handlers the XAML names, the x:Bind form the project uses, and for the Application class its
// IXamlMetadataProvider members and Program.Main. Unknown element types, unknown members and missing
// handlers are reported as errors at the .xaml line. It writes no XBF/PRI: WinUI does not run on
// these builds. Windows builds keep the real XAML compiler.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;

namespace XamlCodeGen;

[Generator(LanguageNames.CSharp)]
public sealed class XamlCodeGenerator : IIncrementalGenerator
{
    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        var xamlFiles = context.AdditionalTextsProvider
            .Where(static file => file.Path.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
            .Collect();
        // The ms-appx URI is the file's path relative to the project, as the XAML compiler computes it.
        var projectDir = context.AnalyzerConfigOptionsProvider.Select(static (options, _) =>
            options.GlobalOptions.TryGetValue("build_property.ProjectDir", out var dir) ? dir : "");
        context.RegisterSourceOutput(
            xamlFiles.Combine(projectDir).Combine(context.CompilationProvider),
            static (output, input) => Generate(output, input.Left.Left, input.Left.Right, input.Right));
    }

    private static void Generate(
        SourceProductionContext output,
        ImmutableArray<AdditionalText> files,
        string projectDir,
        Compilation compilation)
    {
        var pages = new List<XamlPage>();
        foreach (var file in files.OrderBy(static file => file.Path, StringComparer.Ordinal))
        {
            output.CancellationToken.ThrowIfCancellationRequested();
            var page = XamlPage.Read(file, projectDir, compilation, output.ReportDiagnostic, output.CancellationToken);
            if (page is not null)
            {
                pages.Add(page);
            }
        }

        // The Application's metadata provider describes the project's own types that any XAML uses.
        var ownTypes = pages
            .SelectMany(static page => page.OwnElementTypes)
            .Distinct<INamedTypeSymbol>(SymbolEqualityComparer.Default)
            .OrderBy(static type => type.ToDisplayString(), StringComparer.Ordinal)
            .ToList();
        foreach (var page in pages)
        {
            output.AddSource(page.HintName, XamlEmitter.Emit(page, ownTypes));
        }
    }
}

internal static class XamlDiagnostics
{
    private const string Category = "XamlCodeGen";

    public static readonly DiagnosticDescriptor InvalidXaml = new(
        "XCG0001", "XAML cannot be read", "{0}", Category, DiagnosticSeverity.Error, true);

    public static readonly DiagnosticDescriptor UnknownType = new(
        "XCG0002", "Unknown XAML type", "The type '{0}' was not found in XML namespace '{1}'",
        Category, DiagnosticSeverity.Error, true);

    public static readonly DiagnosticDescriptor UnknownMember = new(
        "XCG0003", "Unknown XAML member", "The member '{0}' is not recognized on type '{1}'",
        Category, DiagnosticSeverity.Error, true);

    public static readonly DiagnosticDescriptor MissingHandler = new(
        "XCG0004", "Missing event handler", "'{0}' has no method '{1}' to handle event '{2}'",
        Category, DiagnosticSeverity.Error, true);

    public static readonly DiagnosticDescriptor Unsupported = new(
        "XCG0006", "Not supported by the XAML stand-in", "{0}",
        Category, DiagnosticSeverity.Error, true);
}
