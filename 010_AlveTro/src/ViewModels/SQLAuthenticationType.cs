/*
 * Pairs a display name with a SQL authentication mode value.
 */
using AlveTro.Common.Enums;

namespace AlveTro.ViewModels;

public class SQLAuthenticationType
{
    public string Name { get; set; } = string.Empty;
    public SQLAuthenticationTypeEnum AuthenticationType { get; set; }
}
