/*
 * Marker attribute with no members, allowed on methods, parameters, fields, properties and
 * delegates.
 */
using System;

namespace JetBrains.Annotations
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Delegate)]
    public sealed class NotNullAttribute : Attribute
    {
    }
}
