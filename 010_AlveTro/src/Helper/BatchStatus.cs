/*
 * Lists three batch states, with Created as the zero default.
 */
namespace AlveTro.Helper;

public enum BatchStatus { Created, Printed, Finalized }
