/*
 * Parameterless factory signature; each call returns a FieldPairModel for the caller.
 */
namespace AlveTro.Models;

public delegate FieldPairModel FieldPairModelDelegate();
