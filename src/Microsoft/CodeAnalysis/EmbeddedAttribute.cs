namespace Microsoft.CodeAnalysis;

/// <summary>
/// It is sealed with no members, and its namespace and name together identify it.
/// </summary>
sealed partial class EmbeddedAttribute : System.Attribute;
