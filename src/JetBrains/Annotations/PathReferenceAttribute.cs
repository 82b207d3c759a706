/*
 * Unsealed marker attribute with no members, for parameters and methods.
 */
using System;

namespace JetBrains.Annotations
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Method)]
    public class PathReferenceAttribute : Attribute
    {
    }
}
