/*
 * Declares an internal marker attribute that can be applied only to classes.
 */
namespace Microsoft.Extensions.Validation.Embedded
{
    [AttributeUsage(AttributeTargets.Class)]
    internal sealed class ValidatableTypeAttribute : Attribute;
}
