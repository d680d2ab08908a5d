/*
 * These xUnit tests run AccountSnapshot from end to end. Each test writes a machine's description
 * to "<name>.txt" in a temporary folder, loads a snapshot from that file and checks which accounts
 * IsAdmin reports. The first line gives the domain, the PDC and whether the machine is a domain
 * controller, the second line gives the admin groups, and each later line gives a group followed
 * by its members, all separated by ';'. Other tests feed events through ProcessEvent as tag
 * strings, save and reload snapshots, compare and sort them, and narrow a snapshot to chosen
 * groups.
 */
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
        /// <summary>
        /// A new GUID for each run gives a fresh folder, so files from earlier runs are never read
        /// back.
        /// </summary>
        static readonly string folder = Path.Combine(Path.GetTempPath(), "checkadmin-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs before any test builds a snapshot, so that both the machine files and the saved
        /// snapshots land in the temporary folder.
        /// </summary>
        static AccountSnapshotTests()
        {
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("CHECKADMIN_MACHINES", folder);
            Config.DataFolder_OperationalEVTScanData = Path.Combine(folder, "OperationalEVTScanData");
        }

        /// <summary>
        /// Writing the file first means a machine name that is used again, such as PC4 or DC1, is
        /// loaded from the latest lines.
        /// </summary>
        static AccountSnapshot Snapshot(string _machineName, params string[] _lines)
        {
            File.WriteAllLines(Path.Combine(folder, _machineName + ".txt"), _lines);
            AccountSnapshot snapshot = new AccountSnapshot(_machineName, null, null);
            snapshot.LoadSnapshotFromMachine();
            return snapshot;
        }

        /// <summary>
        /// pc1 is a member machine of CORP: alice, the Helpdesk group (which holds bob) and the
        /// domain group CORP\Domain Admins sit in Administrators, while dave is only in Users.
        /// </summary>
        static readonly string[] pc1 = { "CORP;DC1;False", "Administrators", "Administrators;alice;Helpdesk;CORP\\Domain Admins", "Helpdesk;bob", "Users;dave", "CORP\\Domain Admins" };
        /// <summary>
        /// dc1 is a domain controller of CORP: Administrators holds Domain Admins, which holds
        /// jsmith and Tier1, and Tier1 holds kdoe; guest is only in Domain Users.
        /// </summary>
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
            // Ops and Administrators contain each other, and the nested check must still finish
            // and find erin.
            Assert.True(Snapshot("PC8", "CORP;DC1;False", "Administrators", "Administrators;Ops", "Ops;erin;Administrators").IsAdmin("ERIN"));
        }

        [Fact]
        public void DomainControllerAdminsCarryTheDomain()
        {
            AccountSnapshot snapshot = Snapshot("DC1", dc1);
            Assert.True(snapshot.IsDomainSnapshot);
            Assert.True(snapshot.IsAdmin("CORP\\JSMITH"));
            Assert.True(snapshot.IsAdmin("CORP\\KDOE"));
            // On a domain controller, accounts are found only with the domain prefix, so the bare
            // JSMITH is not an admin.
            Assert.False(snapshot.IsAdmin("JSMITH"));
            Assert.False(snapshot.IsAdmin("CORP\\GUEST"));
        }

        [Fact]
        public void HasSnapshotChangedComparesTheMachinesTime()
        {
            AccountSnapshot snapshot = Snapshot("PC2", pc1);
            // The file was just written, so a time one minute ahead gives 0 and a time one minute
            // back gives 1.
            Assert.Equal(0, snapshot.HasSnapshotChanged(DateTime.Now.AddMinutes(1)));
            Assert.Equal(1, snapshot.HasSnapshotChanged(DateTime.Now.AddMinutes(-1)));
        }

        [Fact]
        public void SavedAdminSnapshotLoadsFromDisk()
        {
            Snapshot("PC3", pc1);
            // Nothing was saved by hand for PC3, so the test expects the load from the machine to
            // have left a snapshot on disk that this load finds.
            AccountSnapshot loaded = new AccountSnapshot { MachineName = "PC3" };
            Assert.True(loaded.LoadSnapshotFromDisk(null, false, true));
            Assert.True(loaded.IsAdmin("ALICE"));
            Assert.True(loaded.IsAdmin("BOB"));
            Assert.False(loaded.IsAdmin("DAVE"));
            Assert.Equal("CORP", loaded.DomainName);
            // A machine that was never loaded has nothing on disk, so the load reports false.
            Assert.False(new AccountSnapshot { MachineName = "NOSUCHPC" }.LoadSnapshotFromDisk(null, false, true));
        }

        [Fact]
        public void SnapshotsCompareByAdminsAndSortNewestFirst()
        {
            AccountSnapshot first = Snapshot("PC4", pc1);
            AccountSnapshot second = Snapshot("PC4", pc1);
            // Two loads of the same lines compare equal, while a third load with different admins
            // does not.
            Assert.True(first == second);
            AccountSnapshot third = Snapshot("PC4", "CORP;DC1;False", "Administrators", "Administrators;alice;carol");
            Assert.True(first != third);

            // The three timestamps are one month apart and out of order, and after Sort the newest
            // must come first and the oldest last.
            List<AccountSnapshot> list = new List<AccountSnapshot> { new AccountSnapshot(new DateTime(2026, 1, 1)), new AccountSnapshot(new DateTime(2026, 3, 1)), new AccountSnapshot(new DateTime(2026, 2, 1)) };
            list.Sort();
            Assert.Equal(new DateTime(2026, 3, 1), list[0].TimeStamp);
            Assert.Equal(new DateTime(2026, 1, 1), list[2].TimeStamp);
        }

        //the event's strings as GetStringsFromTags reads them: %@01@first~01~%%@02@second~02~%...
        static string Tags(params string[] _values)
        {
            // For example, Tags("-", "carol") builds "%@01@-~01~%%@02@carol~02~%", and each
            // value's position is numbered from 01.
            string tags = "";
            for (int i = 0; i < _values.Length; i++)
                tags += string.Format("%@{0:00}@{1}~{0:00}~%", i + 1, _values[i]);
            return tags;
        }

        [Fact]
        public void EventsAddAndRemoveMembersAndTheChangeIsSaved()
        {
            AccountSnapshot snapshot = Snapshot("PC5", pc1);
            // The tags give a placeholder, the member, the group and the machine; carol is written
            // in lower case, yet CAROL is found as an admin afterwards.
            Assert.True(snapshot.ProcessEvent(4732, Tags("-", "carol", "Administrators", "PC5"), DateTime.Now));
            Assert.True(snapshot.IsSnapshotChanged);
            Assert.True(snapshot.IsAdmin("CAROL"));
            Assert.True(snapshot.IsAdmin("ALICE"));
            Assert.True(snapshot.IsAdmin("BOB"));
            // Adding dave to Helpdesk makes him an admin through the nested group.
            snapshot.ProcessEvent(636, Tags("-", "dave", "Helpdesk", "PC5"), DateTime.Now);
            Assert.True(snapshot.IsAdmin("DAVE"));
            snapshot.ProcessEvent(4733, Tags("-", "alice", "Administrators", "PC5"), DateTime.Now);
            Assert.False(snapshot.IsAdmin("ALICE"));
            // Empty tags change nothing, as the two asserts after this call check.
            snapshot.ProcessEvent(4732, "", DateTime.Now);
            Assert.True(snapshot.IsAdmin("CAROL"));
            Assert.False(snapshot.IsAdmin("ALICE"));

            // Saving clears the changed flag.
            Assert.True(snapshot.SaveToDisk(null));
            Assert.False(snapshot.IsSnapshotChanged);
            AccountSnapshot loaded = new AccountSnapshot { MachineName = "PC5" };
            Assert.True(loaded.LoadSnapshotFromDisk(null, true, true));
            Assert.True(loaded.IsAdmin("DAVE"));
            Assert.False(loaded.IsAdmin("ALICE"));
            // A snapshot reloaded from disk still resolves nested groups, so removing dave from
            // Helpdesk leaves bob as an admin.
            loaded.ProcessEvent(4733, Tags("-", "dave", "Helpdesk", "PC5"), DateTime.Now);
            Assert.False(loaded.IsAdmin("DAVE"));
            Assert.True(loaded.IsAdmin("BOB"));
        }

        [Fact]
        public void EventsCreateAndDeleteGroupsAndDeleteUsers()
        {
            AccountSnapshot snapshot = Snapshot("PC6", pc1);
            // Creating the local group Ops leaves the list of domain groups that are local admins
            // as it was.
            snapshot.ProcessEvent(4731, Tags("Ops", "PC6"), DateTime.Now);
            Assert.Equal(new List<string> { "CORP\\DOMAIN ADMINS" }, snapshot.DomainGroupsWhichAreLocalAdmins);
            snapshot.ProcessEvent(4732, Tags("-", "Ops", "Administrators", "PC6"), DateTime.Now);
            snapshot.ProcessEvent(4732, Tags("-", "erin", "Ops", "PC6"), DateTime.Now);
            Assert.True(snapshot.IsAdmin("ERIN"));
            // Members reached through Ops become admins, but the group name OPS itself is not
            // reported as an admin.
            Assert.False(snapshot.IsAdmin("OPS"));
            Assert.True(snapshot.IsAdmin("BOB"));
            Assert.True(snapshot.IsAdmin("ALICE"));
            // Deleting Helpdesk also takes away the admin status that bob had through it.
            snapshot.ProcessEvent(4734, Tags("Helpdesk", "PC6"), DateTime.Now);
            Assert.False(snapshot.IsAdmin("BOB"));
            Assert.False(snapshot.IsAdmin("HELPDESK"));
            // Here the tags give only the account and the machine, and deleting alice removes her
            // from Administrators.
            snapshot.ProcessEvent(4726, Tags("alice", "PC6"), DateTime.Now);
            Assert.False(snapshot.IsAdmin("ALICE"));
            Assert.True(snapshot.IsSnapshotChanged);
        }

        [Fact]
        public void DomainControllerEventsChangeItsAdmins()
        {
            AccountSnapshot snapshot = Snapshot("DC1", dc1);
            // On a domain controller the last tag is the domain, and a member added to Tier1 shows
            // up as CORP\MLEE.
            snapshot.ProcessEvent(4728, Tags("-", "mlee", "Tier1", "CORP"), DateTime.Now);
            Assert.True(snapshot.IsAdmin("CORP\\MLEE"));
            // Removing jsmith leaves Tier1 inside Domain Admins, so kdoe stays an admin.
            snapshot.ProcessEvent(4729, Tags("-", "jsmith", "Domain Admins", "CORP"), DateTime.Now);
            Assert.False(snapshot.IsAdmin("CORP\\JSMITH"));
            Assert.True(snapshot.IsAdmin("CORP\\KDOE"));
            snapshot.ProcessEvent(4726, Tags("kdoe", "CORP"), DateTime.Now);
            Assert.False(snapshot.IsAdmin("CORP\\KDOE"));
        }

        [Fact]
        public void DomainUsersOfAMachinesAdminGroupsAreFound()
        {
            AccountSnapshot machine = Snapshot("PC7", "CORP;DC1;False", "Administrators", "Administrators;alice;CORP\\Helpdesk Admins", "CORP\\Helpdesk Admins");
            AccountSnapshot domain = Snapshot("DC1", "CORP;DC1;True", "Administrators", "Administrators;Domain Admins", "Domain Admins;kdoe", "Helpdesk Admins;jsmith;Tier2", "Tier2;mlee");
            // The machine's list holds only CORP\HELPDESK ADMINS, so the narrowed domain snapshot
            // treats that group's direct and nested members as admins and leaves out kdoe, who is
            // an admin only through Domain Admins.
            AccountSnapshot admins = domain.GetSnapshotFromGroups(machine.DomainGroupsWhichAreLocalAdmins);
            Assert.True(admins.IsAdmin("CORP\\JSMITH"));
            Assert.True(admins.IsAdmin("CORP\\MLEE"));
            Assert.False(admins.IsAdmin("CORP\\KDOE"));
            // On a local snapshot, the narrowing takes the upper-cased group names as the reader
            // hands them back.
            Assert.True(machine.GetSnapshotFromGroups(new List<string> { "ADMINISTRATORS" }).IsAdmin("ALICE"));
        }

        [Fact]
        public void MachineWithoutFileHasNoAdminsUntilItCanBeRead()
        {
            AccountSnapshot.ProcessorID = "";//as in a process's first snapshot
            AccountSnapshot snapshot = new AccountSnapshot("NOPE", "u", "p");
            // NOPE.txt does not exist yet, and the load must not throw and must leave no admins.
            snapshot.LoadSnapshotFromMachine();
            Assert.False(snapshot.IsAdmin("ALICE"));
            File.WriteAllLines(Path.Combine(folder, "NOPE.txt"), dc1);
            // Once the file exists, loading the same object again reads it as a domain controller
            // of CORP, and events then apply on top of that load.
            snapshot.LoadSnapshotFromMachine();
            snapshot.ProcessEvent(4728, Tags("-", "mlee", "Tier1", "CORP"), DateTime.Now);
            Assert.True(snapshot.IsAdmin("CORP\\MLEE"));
            Assert.True(snapshot.IsAdmin("CORP\\JSMITH"));
        }
    }
}
