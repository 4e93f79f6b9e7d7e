#if !BCL

namespace Microsoft.CodeAnalysis
{
    using System;

    [AttributeUsage(
        AttributeTargets.Assembly | // to hide inside an assembly
        AttributeTargets.Module | // to hide inside a module
        AttributeTargets.Namespace | // to hide inside a file-based namespace
        AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate,
        Inherited = false,
        AllowMultiple = false
    )]
    sealed class EmbeddedAttribute : Attribute
    {
        public EmbeddedAttribute() { }
    }
}

#endif
