using System;
using InstallDatabase;
using Xunit;

namespace InstallDataBase.Tests
{
    // The rules of GlobalSettings that the wizard's Database System page rests on.
    public class GlobalSettingsTests
    {
        public GlobalSettingsTests()
        {
            // Commons' static fields read SystemDrive, as on Windows.
            if (Environment.GetEnvironmentVariable("SystemDrive") == null)
                Environment.SetEnvironmentVariable("SystemDrive", "C:");
        }

        [Fact]
        public void ChangingTheDatabaseTypeSetsTheFlagsAndReplacesTheAlias()
        {
            var settings = new GlobalSettings();
            Assert.Equal(DatabaseTypes.Oracle, settings.DBType);
            Assert.True(settings.IsOracle);

            settings.OracleAlias = "typed by the user";
            settings.DBType = DatabaseTypes.SqlServer;
            Assert.False(settings.IsOracle);
            Assert.True(settings.IsSqlServer);
            // For SQL Server the alias becomes the first registered instance (none here).
            Assert.Equal(Commons.GetSqlInstanceName(), settings.OracleAlias);

            settings.IsUseWindowsAuth = true;
            settings.DBType = DatabaseTypes.Oracle;
            Assert.True(settings.IsOracle);
            Assert.False(settings.IsSqlServer);
            Assert.False(settings.IsUseWindowsAuth);
            Assert.Equal("MMSDB", settings.OracleAlias);
        }

        [Fact]
        public void ExistingDatabaseFlagsFollowTheTypeHeldWhenTheyChange()
        {
            var settings = new GlobalSettings();
            settings.IsDBExisting = true;
            Assert.True(settings.IsExistingOracle);
            Assert.False(settings.IsExistingSqlServer);
            Assert.False(settings.IsNotDBExisting);

            // A later change of type does not recompute them.
            settings.DBType = DatabaseTypes.SqlServer;
            Assert.True(settings.IsExistingOracle);

            settings.IsDBExisting = false;
            settings.IsDBExisting = true;
            Assert.False(settings.IsExistingOracle);
            Assert.True(settings.IsExistingSqlServer);
        }
    }
}
