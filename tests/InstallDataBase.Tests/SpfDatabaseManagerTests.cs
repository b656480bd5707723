using System;
using System.IO;
using InstallDatabase;
using Xunit;

namespace InstallDataBase.Tests
{
    // The dump file that the Data Schema page proposes and the log folder of the Creating page.
    public class SpfDatabaseManagerTests
    {
        public SpfDatabaseManagerTests()
        {
            // Commons' static fields read SystemDrive, as on Windows.
            if (Environment.GetEnvironmentVariable("SystemDrive") == null)
                Environment.SetEnvironmentVariable("SystemDrive", "C:");
        }

        [Fact]
        public void DumpFileAndLogFolderFollowTheDatabaseType()
        {
            GlobalSettings.Current.DBType = DatabaseTypes.SqlServer;
            Assert.Equal(Path.Combine(Commons.SPFInstallDir, "MMS_DATA.bak"), SpfDatabaseManager.GetDefaultDataPath());
            Assert.Equal(Path.Combine(Commons.SPFInstallDir, "MMS_DATA_bak"), SpfDatabaseManager.DefaultLogPath);

            GlobalSettings.Current.DBType = DatabaseTypes.Oracle;
            Assert.Equal(Path.Combine(Commons.SPFInstallDir, "MMS_DATA.dmp"), SpfDatabaseManager.GetDefaultDataPath());
            Assert.Equal(Path.Combine(Commons.SPFInstallDir, "MMS_DATA_dmp"), SpfDatabaseManager.DefaultLogPath);
        }
    }
}
