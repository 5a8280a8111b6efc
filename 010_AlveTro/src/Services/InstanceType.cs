/*
 * Kinds of SQL instance; SQLBrowser is zero and so the default.
 */
namespace AlveTro.Services
{
    public enum InstanceType
    {
        SQLBrowser,
        SQLServer,
        SQLExpress
    }
}
