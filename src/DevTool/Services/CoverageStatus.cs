/*
 * Outcome of one checklist case, mapped by the checklist to badge text and style.
 */
namespace DevTool.Services;

public enum CoverageStatus { Found, NotFound, Optional, CheckByHand, Problem }
