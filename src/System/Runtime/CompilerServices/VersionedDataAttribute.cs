namespace System.Runtime.CompilerServices;

/// <summary>
/// Carried by the generated binder's methods: a version and the data its generator recorded for
/// the call the method stands in for. It has no behaviour of its own.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
internal sealed class VersionedDataAttribute : Attribute
{
    public VersionedDataAttribute(int version, string data)
    {
    }
}
