/*
 * Copies values between unrelated objects through reflection, matching public members by name and
 * exact type, with one helper for properties and one for fields. Members that have no counterpart
 * on the destination with the same name and type are skipped. The file also declares a set of
 * code-annotation attribute classes that only record their constructor arguments or act as
 * markers.
 */
using System;
using System.Reflection;

namespace norlania.lib.system
{
    public class StructTools
    {
        public static void CopyAllProperties(object src, object dst)
        {
            PropertyInfo[] srcpi = src.GetType().GetProperties();
            PropertyInfo[] dstpi = dst.GetType().GetProperties();
            foreach (var pt in srcpi)
            {
                string ptname = pt.Name;
                Type pttype = pt.PropertyType;
                // Matching needs identical types: an int Count in src is not copied into a long
                // Count in dst. GetProperties returns public instance and static properties, and
                // each source property is searched for linearly.
                int idx = Array.FindIndex(dstpi, (PropertyInfo x) => { return x.Name == ptname && x.PropertyType == pttype; });
                if (idx >= 0)
                {
                    // A destination property without a setter makes SetValue throw; nothing is
                    // caught, so properties copied before it stay copied.
                    dstpi[idx].SetValue(dst, pt.GetValue(src, null), null);
                }
            }
        }

        public static void CopyAllFields(object src, object dst)
        {
            FieldInfo[] srcpi = src.GetType().GetFields();
            FieldInfo[] dstpi = dst.GetType().GetFields();
            foreach (var pt in srcpi)
            {
                string ptname = pt.Name;
                Type pttype = pt.FieldType;
                int idx = Array.FindIndex(dstpi, (FieldInfo x) => { return x.Name == ptname && x.FieldType == pttype; });
                if (idx >= 0)
                {
                    // If dst is a struct, it was boxed on the call, so only that box changes and
                    // the caller's variable does not.
                    dstpi[idx].SetValue(dst, pt.GetValue(src));
                }
            }
        }
    }
}

namespace JetBrains.Annotations
{
    /// <summary>
    /// Indicates that marked element should be localized or not.
    /// </summary>
    /// <example>
    /// [LocalizationRequiredAttribute(true)]
    /// public class Foo {
    ///   private string str = "my string"; // Warning: Localizable string
    /// }
    /// </example>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    public sealed class LocalizationRequiredAttribute : Attribute
    {
        /// <summary>
        /// The parameterless form means localization is required.
        /// </summary>
        public LocalizationRequiredAttribute() : this(true)
        {
        }

        public LocalizationRequiredAttribute(bool required)
        {
            Required = required;
        }

        [UsedImplicitly] public bool Required { get; private set; }

        public override bool Equals(object obj)
        {
            LocalizationRequiredAttribute localizationRequiredAttribute = obj as LocalizationRequiredAttribute;
            // Two instances are equal when both carry the same Required value.
            return localizationRequiredAttribute != null && localizationRequiredAttribute.Required == Required;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method,
      AllowMultiple = false, Inherited = true)]
    public sealed class StringFormatMethodAttribute: Attribute
    {
        public StringFormatMethodAttribute(string formatParameterName)
        {
            // Stores the name of the parameter that holds the format string.
            FormatParameterName = formatParameterName;
        }

        [UsedImplicitly]
        public string FormatParameterName { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
    public sealed class InvokerParameterNameAttribute : Attribute
    {
        public InvokerParameterNameAttribute()
        {
        }
    }

    [BaseTypeRequired(typeof(Attribute))]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class BaseTypeRequiredAttribute : Attribute
    {
        public BaseTypeRequiredAttribute(Type baseType)
        {
            // Wraps the single given type in a one-element array.
            BaseTypes = new[] {baseType};
        }

        public Type[] BaseTypes { get; private set; }
    }

    [MeansImplicitUse]
    public sealed class PublicAPIAttribute : Attribute
    {
        public PublicAPIAttribute()
        {
        }

        public PublicAPIAttribute(string comment)
        {
        }
    }

    /// <summary>
    /// These marker attributes carry no data; only their AttributeUsage targets set them apart.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, Inherited = true)]
    public sealed class InstantHandleAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method, Inherited = true)]
    public sealed class PureAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class AspMvcMasterAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class AspMvcModelTypeAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
    public sealed class AspMvcPartialViewAttribute : PathReferenceAttribute
    {
    }
}
