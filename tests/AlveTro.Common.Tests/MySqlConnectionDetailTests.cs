using System.Data.Common;
using System.Reflection;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlveTro.Common.Tests;

public class MySqlConnectionDetailTests
{
    [Fact]
    public void A_password_with_a_semicolon_reaches_the_connection_string_whole()
    {
        // DispatchProxy builds the settings service at run time, and every call on it goes to
        // PasswordSettings.Invoke.
        var settings = DispatchProxy.Create<IApplicationSettingsService, PasswordSettings>();
        var detail = new MySqlConnectionDetail(NullLogger<MySqlConnectionDetail>.Instance, null!, settings,
            new MySqlConnectionDefaults { Server = "db1", Uid = "mm" });

        // Parsing the string back shows the semicolon was quoted; unquoted, "ab" would end the Pwd
        // value and "cd" would be read as a stray key.
        var parsed = new DbConnectionStringBuilder { ConnectionString = detail.MySqlConnectionString };

        Assert.Equal("ab;cd", parsed["Pwd"]);
        Assert.Equal("db1", parsed["Server"]);
    }

    // Every setting takes its default, except the stored password.
    public class PasswordSettings : DispatchProxy
    {
        /// <summary>
        /// args[0] is taken as the key and args[1] as the default, so a member called with fewer
        /// arguments would throw here.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            args![0] is ApplicationSettingKey.MySql_Pwd ? "ab;cd" : args[1];
    }
}
