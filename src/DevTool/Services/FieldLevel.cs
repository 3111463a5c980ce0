/*
 * Three field levels, with underlying values 0 to 2 from Required to Optional.
 */
namespace DevTool.Services;

public enum FieldLevel { Required, Recommended, Optional }
