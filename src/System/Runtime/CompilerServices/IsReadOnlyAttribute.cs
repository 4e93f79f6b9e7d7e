#if !BCL

namespace System.Runtime.CompilerServices
{
    #pragma warning disable CA1812 // Class is never instantiated
    [Microsoft.CodeAnalysis.Embedded]
    sealed class IsReadOnlyAttribute : Attribute
    {
        public IsReadOnlyAttribute() { }
    }
    #pragma warning restore CA1812 // Class is never instantiated
}

#endif
