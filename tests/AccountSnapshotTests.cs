using System;
using System.Collections.Generic;
using System.IO;
using CheckAdmin;
using Xunit;

namespace CheckAdmin.Tests
{
    //one class, so that the tests run one after the other: the machines' folder and the snapshot folder are process-wide
    public class AccountSnapshotTests
    {
        static readonly string folder = Path.Combine(Path.GetTempPath(), "checkadmin-tests-" + Guid.NewGuid().ToString("N"));

        static AccountSnapshotTests()
        {
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("CHECKADMIN_MACHINES", folder);
            Config.DataFolder_OperationalEVTScanData = Path.Combine(folder, "OperationalEVTScanData");
        }

        static AccountSnapshot Snapshot(string _machineName, params string[] _lines)
        {
            File.WriteAllLines(Path.Combine(folder, _machineName + ".txt"), _lines);
            AccountSnapshot snapshot = new AccountSnapshot(_machineName, null, null);
            snapshot.LoadSnapshotFromMachine();
            return snapshot;
        }

        static readonly string[] pc1 = { "CORP;DC1;False", "Administrators", "Administrators;alice;Helpdesk;CORP\\Domain Admins", "Helpdesk;bob", "Users;dave", "CORP\\Domain Admins" };
        static readonly string[] dc1 = { "CORP;DC1;True", "Administrators", "Administrators;Domain Admins", "Domain Admins;jsmith;Tier1", "Tier1;kdoe", "Domain Users;guest" };

        [Fact]
        public void LocalMachineAdminsComeThroughNestedGroups()
        {
            AccountSnapshot snapshot = Snapshot("PC1", pc1);
            Assert.False(snapshot.IsDomainSnapshot);
            Assert.True(snapshot.IsAdmin("ALICE"));
            Assert.True(snapshot.IsAdmin("BOB"));
            Assert.False(snapshot.IsAdmin("DAVE"));
            Assert.Equal(new List<string> { "CORP\\DOMAIN ADMINS" }, snapshot.DomainGroupsWhichAreLocalAdmins);
        }

        [Fact]
        public void DomainControllerAdminsCarryTheDomain()
        {
            AccountSnapshot snapshot = Snapshot("DC1", dc1);
            Assert.True(snapshot.IsDomainSnapshot);
            Assert.True(snapshot.IsAdmin("CORP\\JSMITH"));
            Assert.True(snapshot.IsAdmin("CORP\\KDOE"));
            Assert.False(snapshot.IsAdmin("JSMITH"));
            Assert.False(snapshot.IsAdmin("CORP\\GUEST"));
        }

        [Fact]
        public void HasSnapshotChangedComparesTheMachinesTime()
        {
            AccountSnapshot snapshot = Snapshot("PC2", pc1);
            Assert.Equal(0, snapshot.HasSnapshotChanged(DateTime.Now.AddMinutes(1)));
            Assert.Equal(1, snapshot.HasSnapshotChanged(DateTime.Now.AddMinutes(-1)));
        }

        [Fact]
        public void SavedAdminSnapshotLoadsFromDisk()
        {
            Snapshot("PC3", pc1);
            AccountSnapshot loaded = new AccountSnapshot { MachineName = "PC3" };
            Assert.True(loaded.LoadSnapshotFromDisk(null, false, true));
            Assert.True(loaded.IsAdmin("ALICE"));
            Assert.True(loaded.IsAdmin("BOB"));
            Assert.False(loaded.IsAdmin("DAVE"));
            Assert.Equal("CORP", loaded.DomainName);
            Assert.False(new AccountSnapshot { MachineName = "NOSUCHPC" }.LoadSnapshotFromDisk(null, false, true));
        }

        [Fact]
        public void SnapshotsCompareByAdminsAndSortNewestFirst()
        {
            AccountSnapshot first = Snapshot("PC4", pc1);
            AccountSnapshot second = Snapshot("PC4", pc1);
            Assert.True(first == second);
            AccountSnapshot third = Snapshot("PC4", "CORP;DC1;False", "Administrators", "Administrators;alice;carol");
            Assert.True(first != third);

            List<AccountSnapshot> list = new List<AccountSnapshot> { new AccountSnapshot(new DateTime(2026, 1, 1)), new AccountSnapshot(new DateTime(2026, 3, 1)), new AccountSnapshot(new DateTime(2026, 2, 1)) };
            list.Sort();
            Assert.Equal(new DateTime(2026, 3, 1), list[0].TimeStamp);
            Assert.Equal(new DateTime(2026, 1, 1), list[2].TimeStamp);
        }

        [Fact]
        public void MachineWithoutFileHasNoAdmins()
        {
            AccountSnapshot snapshot = new AccountSnapshot("NOPE", "u", "p");
            snapshot.LoadSnapshotFromMachine();
            Assert.False(snapshot.IsAdmin("ALICE"));
        }
    }
}
