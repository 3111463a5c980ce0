/*
 * Immutable pairing of a field name with its display label and FieldLevel.
 */
namespace DevTool.Services;

public record MappingField(string Name, string Label, FieldLevel Level);
