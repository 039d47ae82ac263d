// Part of the stand-in for the WinUI XAML compiler (see XamlCodeGenerator.cs): lets records compile
// for netstandard2.0.
namespace System.Runtime.CompilerServices;

internal static class IsExternalInit;
