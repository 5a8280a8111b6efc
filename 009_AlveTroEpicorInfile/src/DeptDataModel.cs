/*
 * Four string fields for a department row, each starting empty rather than null.
 */
namespace AlveTro.Epicor.Infile;
public class DeptDataModel
{
    public string DEPT = string.Empty;
    public string DEPTNAME = string.Empty;
    public string PERCENT = string.Empty;
    public string STORENUMBER = string.Empty;
}
