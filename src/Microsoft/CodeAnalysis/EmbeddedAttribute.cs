/*
 * Declares an empty marker attribute in Microsoft.CodeAnalysis.
 */
using System;

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : Attribute { }
}
