/*
 * Two values, local or remote; Local is zero and so the default.
 */
namespace AlveTro.Services
{
    public enum InstanceLocale
    {
        Local,
        Remote
    }
}
