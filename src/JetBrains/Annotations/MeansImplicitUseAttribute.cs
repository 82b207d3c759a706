/*
 * Marker attribute with no members that may be applied to classes only.
 */
using System;

namespace JetBrains.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class MeansImplicitUseAttribute : Attribute
    {
    }
}
