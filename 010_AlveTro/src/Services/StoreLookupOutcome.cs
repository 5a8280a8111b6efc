/*
 * Three lookup results that keep Unreachable apart from NotFound; Found is zero and so the
 * default.
 */
namespace AlveTro.Services
{
    public enum StoreLookupOutcome
    {
        Found,
        NotFound,
        Unreachable
    }
}
