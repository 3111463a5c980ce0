/*
 * Three severities, with Error at 0 and Info at 2, so sorting by value puts errors first.
 */
namespace DevTool.Services;

public enum IssueSeverity { Error, Warning, Info }
