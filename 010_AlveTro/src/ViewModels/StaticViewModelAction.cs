/*
 * Records passed to an async handler, asking it to raise a property change or run SQL.
 */
using System.Data;

namespace AlveTro.ViewModels
{
    public record StaticViewModelAction_RaisePropertyChanged(string PropertyName);
    public record StaticViewModelAction_ExecuteSQLScript(string Sql, object Param = null, IDbTransaction Transaction = null, int? CommandTimeout = null, CommandType? CommandType = null);
}
