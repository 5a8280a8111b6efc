/*
 * Supplies EF Core logging options that report sensitive data logging and detailed errors as
 * switched off, and it is what FakeDiagnosticsLogger.Options returns.
 */
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace AlveTro
{
    public class FakeLoggingOptions : ILoggingOptions
    {

        public bool IsSensitiveDataLoggingEnabled => false;

        /// <summary>
        /// This public property is reached only through a FakeLoggingOptions reference, because
        /// access through ILoggingOptions resolves to the explicit implementation below.
        /// </summary>
        public bool IsSensitiveDataLoggingWarned => false;

        public bool IsDetailedErrorsEnabled => false;

        public bool DetailedErrorsEnabled => throw new NotImplementedException();

        public WarningsConfiguration WarningsConfiguration => throw new NotImplementedException();

        bool ILoggingOptions.IsSensitiveDataLoggingWarned { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        public void Initialize(IDbContextOptions options) => throw new NotImplementedException();

        public bool ShouldWarnForStringEnumValueInJson(Type enumType) => throw new NotImplementedException();

        public void Validate(IDbContextOptions options) => throw new NotImplementedException();
    }
}
