/*
 * Declares empty attribute types under the names the C# compiler looks for when it uses readonly
 * and unmanaged features.
 */
using System;
using System.Reflection.Emit;

namespace System.Runtime.CompilerServices
{
    sealed class IsReadOnlyAttribute : Attribute {}

    sealed class IsUnmanagedAttribute : Attribute {}
}

namespace Microsoft.CodeAnalysis
{
    sealed class EmbeddedAttribute : Attribute { }
}
