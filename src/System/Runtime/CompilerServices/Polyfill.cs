using System;
namespace System.Runtime.CompilerServices {
    // Atributos que o compilador usa e que o .NET Framework não traz.
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute { public readonly int Version; public RefSafetyRulesAttribute(int version) { Version = version; } }
}
namespace Microsoft.CodeAnalysis {
    /// <summary>
    /// The compiler uses this by name to mark types it generates; it needs no members.
    /// </summary>
    internal sealed class EmbeddedAttribute : Attribute { }
}
