// .NET Framework lacks the attribute; the compiler runs a method marked with it when the test assembly loads.
namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Method)]
internal sealed class ModuleInitializerAttribute : Attribute;
