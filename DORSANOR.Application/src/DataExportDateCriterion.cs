/*
 * Selects which date a data export goes by: added or last changed.
 */
namespace DORSANOR.Application;
public enum DataExportDateCriterion { Added, LastChanged }
