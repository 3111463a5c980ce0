/*
 * Bundles a configuration JSON string with its issues and validation report.
 */
namespace DevTool.Services;

public record InferenceResult(
    string ConfigJson,
    IReadOnlyList<Issue> Issues,
    ValidationReport Validation);
