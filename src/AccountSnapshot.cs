/*
 * Keeps, for one machine or domain controller, a record of which groups grant admin rights and
 * which user accounts those groups resolve to, and stores it in a line-based file encoded with the
 * shared ProcessorID. A full snapshot is read from the machine through MachineDomainObject.
 * RefreshSnapshot flattens it into adminUsers and localAdminGroups, SaveToDisk writes it, and the
 * full group data is then dropped so only the admin summary stays in memory. Later account events
 * are parsed from tag strings and replayed by ProcessEvent: each edit reloads the full data from
 * disk once, changes it, re-derives the admin sets and sets isSnapshotChanged until the next save.
 * Snapshots compare equal by a hash of their identity and admin sets, and sort newest first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Management;
using selmcrmi;

namespace CheckAdmin
{
    public class AccountSnapshot : IComparable
    {
        /// <summary>
        /// Shared by every instance and set once from Config by whichever constructor runs first;
        /// SaveToDisk and LoadSnapshotFromDisk put default file names under it.
        /// </summary>
        private static string snapshotFolder = null;
        private string userName = "";
        private string password = "";
        private string domainName = "";
        private string machineName = "";
        private string machinePDC = "";
        /// <summary>
        /// True when the reader reported a domain controller; it selects the domain file name, the
        /// domain prefix on admin users and the domain location type for groups.
        /// </summary>
        private bool isMachinePDC = false;
        /// <summary>
        /// Set by each in-memory edit and cleared only by a successful SaveToDisk.
        /// </summary>
        private bool isSnapshotChanged = false;
        private DateTime timestamp;
        /// <summary>
        /// Used as a set: keys are admin account names and values are always null.
        /// </summary>
        private Hashtable adminUsers;
        /// <summary>
        /// Stays null until a domain-prefixed admin group is first found, so callers of
        /// DomainGroupsWhichAreLocalAdmins must handle null.
        /// </summary>
        private List<string> domainGroupsWhichAreLocalAdmins = null;
        /// <summary>
        /// Before RefreshSnapshot this holds the root admin group names; afterwards it holds every
        /// group reached from them, nested ones included.
        /// </summary>
        private List<string> localAdminGroups;
        /// <summary>
        /// Computed in LoadSnapshotFromMachine from every group name and member, and folded into
        /// GetHashCode.
        /// </summary>
        private string membersHash = "";
        /// <summary>
        /// Full group-to-members data. It is non-null only between a load and
        /// RemoveFullInfoUsersFromSnapshot, and LoadSnapshotFromDisk treats non-null as already
        /// loaded.
        /// </summary>
        private SnapshotObjects groupsAndUsers = null;
        private MachineDomainObject reader = null;
        public static string ProcessorID = "";

        public AccountSnapshot()
        {
            adminUsers = Hashtable.Synchronized(new Hashtable());
            localAdminGroups = new List<string>();
            // Only the first constructor to run sets the shared folder; later instances keep that
            // value.
            if (string.IsNullOrEmpty(snapshotFolder))
                snapshotFolder = Config.DataFolder_OperationalEVTScanData;
            if (ProcessorID.Length == 0)
            {
                GetProcessorID();
            }
        }
        
        /// <summary>
        /// This overload leaves adminUsers and localAdminGroups null. Copy assigns them right after
        /// construction, and any other caller must do the same before touching the admin sets.
        /// </summary>
        public AccountSnapshot(DateTime _timestamp)
        {
            timestamp = _timestamp;
            if (string.IsNullOrEmpty(snapshotFolder))
                snapshotFolder = Config.DataFolder_OperationalEVTScanData;
            if (ProcessorID.Length == 0)
            {
                GetProcessorID();
            }
        }
        
        /// <summary>
        /// Any failure while contacting the machine is logged and swallowed. The object then has
        /// its names and credentials, but reader, domainName and machinePDC may be unset.
        /// </summary>
        public AccountSnapshot(string _machineName, string _user, string _password)
        {
            try
            {
                machineName = _machineName;
                userName = _user;
                password = _password;
                adminUsers = Hashtable.Synchronized(new Hashtable());
                localAdminGroups = new List<string>();
                if (string.IsNullOrEmpty(snapshotFolder))
                    snapshotFolder = Config.DataFolder_OperationalEVTScanData;
                if (ProcessorID.Length == 0)
                {
                    GetProcessorID();
                }
                // The reader gives the domain, DC flag and PDC name that pick the file name and
                // the prefix rules used later.
                reader = new MachineDomainObject(_machineName, true, _user, _password);
                domainName = reader.Domain;
                isMachinePDC = reader.IsDC;
                machinePDC = reader.PDC;
                LANDETROLog.LogInfo("Snapshot for machine {0} initialized", machineName);
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected error building snapshot for machine {0}, error {1}", machineName, ex.Message);
            }
        }
        /// <summary>
        /// Setting a credential also pushes it into an existing reader, so later queries use the
        /// new value.
        /// </summary>
        public string UserName { get { return userName; } set { userName = value; if (reader != null) reader.UserName = userName; } }
        public string Password { get { return password; } set { password = value; if (reader != null) reader.Password = password; } }
        public bool IsSnapshotChanged { get { return isSnapshotChanged; } }
        public DateTime TimeStamp { get { return timestamp; } }
        public bool IsDomainSnapshot { get { return isMachinePDC; } }
        public string DomainName { get { return domainName; } }
        public string MachineName { get { return machineName; } set { machineName = value; } }
        public string MachinePDC { get { return machinePDC; } }
        public List<string> DomainGroupsWhichAreLocalAdmins { get { return domainGroupsWhichAreLocalAdmins; } }
        /// <summary>
        /// Runs only while ProcessorID is empty, so the WMI query happens once per process. A fixed
        /// fallback is assigned first and remains if the query throws or returns no processor.
        /// </summary>
        void GetProcessorID()
        {
            if (string.IsNullOrEmpty(ProcessorID))
            {
                //someting to start with
                ProcessorID = "128ABGfPro";//default if we cannot get it from the machine
                
                try
                {
                    ManagementObjectSearcher mbs = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");
                    ManagementObjectCollection mbsList = mbs.Get();
                    ManagementObjectCollection.ManagementObjectEnumerator e = mbsList.GetEnumerator();
                    // Only the first Win32_Processor result is used.
                    if (e.MoveNext())
                    {
                        ProcessorID = e.Current.Properties["ProcessorId"].ToString();
                    }
                }
                catch (Exception ex)
                {
                    LANDETROLog.LogError("ERROR: unexpected error getting the prc ID: {0}", ex.Message);
                }
                LANDETROLog.LogInfo("Prc id {0}", ProcessorID);
            }
        }
        
        /// <summary>
        /// Returns the reader's change result for the period since _sinceWhen, creating the reader
        /// with the stored credentials if none exists; -1 means the check itself failed.
        /// </summary>
        public int HasSnapshotChanged(DateTime _sinceWhen)
        {
            try
            {
                if (reader == null)
                    reader = new MachineDomainObject(machineName, true, userName, password);
                return reader.HaveGroupsChangedOrUsersAdded(_sinceWhen);
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected error checking for snapshot changes on machine {0},error: {1}", machineName, ex.Message);
            }
            return -1;
        }
        /// <summary>
        /// Hashes one string built from machine, domain, DC flag, the admin user keys in
        /// enumeration order, the admin groups and membersHash. For example, "PC1", "CORP", not a
        /// DC, admin "CORP\U1", group "Administrators" and membersHash "77" give
        /// "PC1CORPFalseCORP\U1Administrators77".
        /// </summary>
        public override int GetHashCode()
        {
            StringBuilder buff = new StringBuilder();
            buff.AppendFormat("{0}{1}{2}", machineName, domainName, IsDomainSnapshot.ToString());
            foreach (string s in adminUsers.Keys)
                buff.Append(s);
            foreach (string s in localAdminGroups)
                buff.Append(s); 
            buff.Append(membersHash);
            return buff.ToString().GetHashCode();
        }

        /// <summary>
        /// Delegates to operator ==, so two snapshots are equal exactly when their GetHashCode
        /// values match.
        /// </summary>
        public override bool Equals(object _otherSnapshot)
        {
            return _otherSnapshot != null && _otherSnapshot is AccountSnapshot && this == (AccountSnapshot)_otherSnapshot;
        }
        
        /// <summary>
        /// Two references to the same object, or two nulls, give true, and exactly one null gives
        /// false; otherwise the hash codes decide. An exception is logged and yields false.
        /// </summary>
        static public bool operator == (AccountSnapshot _snapshotLeft, AccountSnapshot _snapshotRight)
        {
            bool bRes = false;
            try
            {
                if ((object)_snapshotLeft == (object)_snapshotRight)
                    return true;
                if ((object)_snapshotRight != null && (object)_snapshotLeft != null)
                {
                    bRes = (_snapshotLeft.GetHashCode() == _snapshotRight.GetHashCode());
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected error comparing snapshots :{0}", ex.Message);
            }
            return bRes;
        }
        static public bool operator != (AccountSnapshot _snapshotLeft, AccountSnapshot _snapshotRight)
        {
            return !(_snapshotLeft == _snapshotRight);
        }

        /// <summary>
        /// Depth-first walk from one group: member groups recurse and other members are recorded as
        /// admin users. _processedGroups collects every group visited and stops cycles: if A
        /// contains B and B contains A, A is marked, B is walked and marked, and A is skipped
        /// inside B. A group missing from groupsAndUsers is logged and never marked.
        /// </summary>
        private void GetAdminMembers(string _groupName, Hashtable _processedGroups)
        {
            if (groupsAndUsers == null)
            {
                LANDETROLog.LogInfo("Groups and users = NULL ");
                return;
            }
            GroupAccount gr = (GroupAccount)groupsAndUsers.GetAccountObject(_groupName);
            if (gr == null)
            {
                LANDETROLog.LogInfo("Cannot read members for group {0}", _groupName);
                return;
            }
            List<string> lstMembers = gr.GetMemberNames();
            // Marking before the member loop is what stops a group that contains itself, directly
            // or indirectly, from recursing forever.
            _processedGroups[_groupName] = null;
            LANDETROLog.LogInfo("1.1");

            foreach (string member in lstMembers)
            {
                if (groupsAndUsers.IsGroup(member))
                {
                    if (!_processedGroups.ContainsKey(member))
                    {
                        GetAdminMembers(member, _processedGroups);
                    }
                    continue;
                }
                if (this.IsDomainSnapshot)
                {//add the domain name, may come without prefix
                    string memberWithDomain = member;
                    if (string.IsNullOrEmpty(domainName))
                    {
                        LANDETROLog.LogWarning("Domain name empty");
                    }
                    else if (member.IndexOf('\\') == -1)
                        memberWithDomain = string.Format("{0}\\{1}", domainName, member);
                    adminUsers[memberWithDomain] = null;
                    LANDETROLog.LogInfo("Set admin for domain {0}: {1}", domainName, memberWithDomain);
                }
                else
                {
                    adminUsers[member] = null;
                    LANDETROLog.LogInfo("Set admin for local machine {0}: {1}", machineName, member);
                }
            }
            LANDETROLog.LogInfo("1.1.7");
        }
        /// <summary>
        /// Recomputes the admin sets from groupsAndUsers. It clears the admin users, walks each
        /// current admin group, then replaces localAdminGroups with every group visited. Without
        /// loaded group data GetAdminMembers returns at once, so adminUsers ends empty and
        /// localAdminGroups ends cleared.
        /// </summary>
        protected void RefreshSnapshot()
        {
            LANDETROLog.LogInfo("Refreshing snapshot for machine {0}..", machineName);
            Hashtable hAdminGroups = new Hashtable();
            
            LANDETROLog.LogInfo("1");
            adminUsers.Clear();
            LANDETROLog.LogInfo("2");
            if (domainGroupsWhichAreLocalAdmins != null)
                domainGroupsWhichAreLocalAdmins.Clear();
            LANDETROLog.LogInfo("3");
            if (localAdminGroups == null){
                LANDETROLog.LogInfo("Local admin groups NULL");
                }
            //this will change the list returned object
            foreach (string groupName in localAdminGroups)
                GetAdminMembers(groupName, hAdminGroups);

            LANDETROLog.LogInfo("Refreshing the list of groups that are admins");
            localAdminGroups.Clear();
            foreach (string groupName in hAdminGroups.Keys)
            {
                LANDETROLog.LogInfo("Found {0} as admin on {1}", groupName, machineName);
                localAdminGroups.Add(groupName);
                // On a non-domain snapshot "CORP\Domain Admins" with domainName "CORP" counts as a
                // domain group and "Administrators" does not. This StartsWith overload is
                // case-sensitive and culture-sensitive.
                if (!IsDomainSnapshot && !string.IsNullOrEmpty(domainName) && groupName.IndexOf('\\') != -1 && groupName.StartsWith(domainName))
                {//this is a domain group which is a member
                    //this may add a reference to our record
                    if (domainGroupsWhichAreLocalAdmins == null)
                        domainGroupsWhichAreLocalAdmins = new List<string>();
                    domainGroupsWhichAreLocalAdmins.Add(groupName);
                    LANDETROLog.LogInfo("Found {0} as domain group admin on {1}", groupName, machineName);
                }
            }

        }

        /// <summary>
        /// Builds a separate snapshot whose admins are only those reachable from _groupsToLoad,
        /// leaving this object unchanged. Copy gives empty admin sets, the full file is reloaded
        /// with its identity line applied, the root groups are replaced, and RefreshSnapshot
        /// resolves them before the full data is dropped. Returns null if Copy throws; a later
        /// failure returns the partly built copy.
        /// </summary>
        public AccountSnapshot GetSnapshotFromGroups(List<string> _groupsToLoad)
        {
            AccountSnapshot accSnap = null;
            try
            {
                LANDETROLog.LogInfo("Getting groups snapshot for machine {0}..", machineName);
                //create a temporary copy
                accSnap = this.Copy();
                //make sure all machines are loaded, override the existing machine members - clone from this only the groups..
                accSnap.LoadSnapshotFromDisk(null, true, true);
                //clear all groups and add only those binded to this
                accSnap.localAdminGroups.Clear();
                foreach (string grp in _groupsToLoad)
                {
                    // "CORP\Admins" becomes "Admins"; a name without a backslash is kept whole.
                    int nPos = grp.IndexOf('\\');
                    string grpName = grp;
                    if (nPos >= 0)
                        grpName = grp.Substring(nPos + 1);
                    accSnap.localAdminGroups.Add(grpName);
                }
                accSnap.RefreshSnapshot();
                accSnap.RemoveFullInfoUsersFromSnapshot();
                LANDETROLog.LogInfo("Groups snapshot for machine {0} completed with {1} admin groups", machineName, localAdminGroups.Count);
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected error creating snapshot from groups on machine {0}, error: {1}", machineName, ex.Message);
            }
            return accSnap;
        }
        
        /// <summary>
        /// Parses the first file line. SaveToDisk writes five values, each followed by ';', so
        /// splitting gives six fields with an empty last one. Any other count returns false without
        /// changing state; a parse error after some fields are assigned leaves those fields
        /// changed.
        /// </summary>
        private bool ReadMemberLine(string line)
        {
            string[] fields = line.Split(new char[] { ';' });
            if (fields.Length != 6)
                return false;
            try
            {
                machineName = fields[0];
                domainName = fields[1];
                machinePDC = fields[2];
                // Matches bool.ToString output ("True" or "False") without regard to case; any
                // other text means false.
                isMachinePDC = (fields[3].ToUpperInvariant() == "TRUE");
                // A null provider means the current culture is used; text not in this exact
                // 14-digit form throws, which is logged, and the method returns false.
                timestamp = DateTime.ParseExact(fields[4], "yyyyMMddHHmmss", null);
                return true;
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected error reading member line on machine {0}, line {1}, error: {2}", machineName, line, ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Replaces adminUsers with each non-empty ';'-separated name; the empty field from the
        /// trailing ';' is skipped. Always returns true.
        /// </summary>
        private bool ReadAdminUsersLine(string line)
        {
            string[] fields = line.Split(new char[] { ';' });
            adminUsers.Clear();
            foreach (string s in fields)
            {
                if(!string.IsNullOrEmpty(s))
                    adminUsers[s] = null;
            }
            return true;
        }
        /// <summary>
        /// Replaces localAdminGroups from the line and rebuilds domainGroupsWhichAreLocalAdmins
        /// with the same domain-prefix test as RefreshSnapshot, but without the non-domain-snapshot
        /// condition.
        /// </summary>
        private bool ReadAdminGroupsLine(string line)
        {
            string[] fields = line.Split(new char[] { ';' });
            localAdminGroups.Clear();
            if (domainGroupsWhichAreLocalAdmins != null)
                domainGroupsWhichAreLocalAdmins.Clear();
            foreach (string s in fields)
            {
                if (!string.IsNullOrEmpty(s))
                {
                    if (!string.IsNullOrEmpty(domainName) && s.IndexOf('\\') != -1 && s.StartsWith(domainName))
                    {//THIS IS A DOMAIN GROUP
                        if (domainGroupsWhichAreLocalAdmins == null)
                            domainGroupsWhichAreLocalAdmins = new List<string>();
                        domainGroupsWhichAreLocalAdmins.Add(s);
                    }
                    localAdminGroups.Add(s);
                }
            }
            return true;
        }
        /// <summary>
        /// One group per line: the first field is the group name and the rest are members, with
        /// empty fields dropped. A line with no fields returns false. groupsAndUsers must already
        /// exist, which LoadSnapshotFromDisk ensures in full mode.
        /// </summary>
        private bool ReadGroupMembersLine(string line)
        {
            string[] fields = line.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length == 0)
                return false;

            string groupName = fields[0];
            string groupDesc = "";
            
            LocationType lct;
            // On a DC snapshot every group is a domain account; otherwise a backslash in the name
            // marks a domain group.
            if (!isMachinePDC)
            {
                if (fields[0].IndexOf('\\') == -1)
                    lct = LocationType.localAccount;
                else
                    lct = LocationType.domainAccount;
            }
            else
                lct = LocationType.domainAccount;
            GroupAccount gr = new GroupAccount(groupName, groupDesc, lct);
            

            for (int i = 1; i < fields.Length; i++)
            {
                if (!string.IsNullOrEmpty(fields[i]))
                {
                    gr.AddMember(fields[i]);
                }
            }
            groupsAndUsers.AddGroupAccount(gr);

            return true;
        }
        /// <summary>
        /// Reversible per-character encoding keyed by ProcessorID. Encoding adds key character i
        /// mod key length to each UTF-16 unit, stores the sum low byte first and Base64-encodes the
        /// bytes; decoding reverses this. With key "12", "ab" gives 97+49=146 and 98+50=148, so
        /// bytes 146,0,148,0. Sums past 65535 wrap in ushort, and the subtraction wraps back. Null,
        /// empty or failing input returns "".
        /// </summary>
        private string ObfuscateText(string _textToProcess, bool _obfuscate)
        {
            string result = "";
            try
            {
                if (string.IsNullOrEmpty(_textToProcess))
                    return result;
                // The constructors leave ProcessorID non-empty; if it were empty the modulo would
                // throw and the catch would return "".
                int n = ProcessorID.Length;
                StringBuilder bld = new StringBuilder();
                ushort xx = 0;
                if (!_obfuscate)
                {//must un-obfuscate = decrypt
                    //unobfuscate
                    byte[] btNoBase64 = Convert.FromBase64String(_textToProcess);
                    for (int i = 0; i < btNoBase64.Length; i += 2)
                    {
                        // Reads the pairs written low byte first; BitConverter reads them back
                        // that way on little-endian hosts.
                        xx = BitConverter.ToUInt16(btNoBase64, i);
                        xx -= ProcessorID[(i / 2) % n];//sub char
                        bld.Append((char)xx);
                    }
                    result = bld.ToString();
                }
                else
                {
                    byte[] bb = new byte[_textToProcess.Length * 2];

                    for (int i = 0; i < _textToProcess.Length; i++)
                    {//must obfuscate = encrypt
                        xx = (ushort)(_textToProcess[i] + ProcessorID[i % n]);//add char
                        bb[i * 2] = (byte)(xx % 256);
                        bb[i * 2 + 1] = (byte)(xx / 256);
                    }
                    result = Convert.ToBase64String(bb);
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected error obfuscating text:{2}, error: {0}, {1}", ex.Message, ex.InnerException != null ? ex.InnerException.Message : "", _textToProcess ?? "");
            }
            return result;
        }

        /// <summary>
        /// Reads a file written by SaveToDisk, decoding each line. Line one is identity, used only
        /// when _overrideExistingMemberData; line two holds admin users, line three admin groups,
        /// and later lines group memberships. Admin mode stops after three lines and builds no
        /// group data. Returns true at once when full data is in memory, so repeated edits read the
        /// file only once until RemoveFullInfoUsersFromSnapshot.
        /// </summary>
        public bool LoadSnapshotFromDisk(string _fileName, bool _loadFullSnapshot, bool _overrideExistingMemberData)
        {//will never override an existing machine name or member list unless asked to; the admin users and admin groups are replaced
            //also we may create an admin snapshot from disk
            //we'll override the admin group list and then create admin users
            LANDETROLog.LogInfo("Loading {2} snapshot {0} from disk for {1}", _fileName, machineName, (_loadFullSnapshot ? "Full" : "Admin"));
            bool bRes = false;

            if (groupsAndUsers != null)
            {
                LANDETROLog.LogInfo("Full snapshot already loaded");
                return true;
            }

            string fileName = _fileName;
            // The default path uses the same rule as SaveToDisk, so the same timestamp, domain or
            // machine name must be set to find the file.
            if (fileName == null)
            {
                if (isMachinePDC)
                    fileName = string.Format("{0}_{1}.dmsp", this.TimeStamp.ToString("yyyyMMddHHmmss"), domainName);
                else
                    fileName = string.Format("{0}.lcsp", machineName);
                fileName = string.Format("{0}\\{1}", snapshotFolder, fileName);
                LANDETROLog.LogInfo("Loading from {0} ..", fileName);
            }
            
            StreamReader re = null;
            try
            {
                re = new StreamReader(fileName);
                // Created before any line is read, so a failure partway through leaves partial
                // group data that the next call treats as loaded. If the StreamReader constructor
                // throws, groupsAndUsers stays null.
                if (_loadFullSnapshot)
                    groupsAndUsers = new SnapshotObjects();
                LANDETROLog.LogInfo("Reading the file...");
                int nInitialBlobs = 0;
                while (!re.EndOfStream)
                {

                    string line = ObfuscateText(re.ReadLine(), false);
                    nInitialBlobs++;
                    switch (nInitialBlobs)
                    {
                        case 1:
                            // Without the override flag, the identity line is read and ignored,
                            // and the current names stay.
                            if (_overrideExistingMemberData && !ReadMemberLine(line))
                            {
                                throw new Exception(string.Format("Invalid member line : {0}", line));
                            }
                            break;
                        case 2:
                            ReadAdminUsersLine(line);//adminUsers
                            break;
                        case 3:
                            ReadAdminGroupsLine(line);//localAdminGroups
                            break;
                        default:
                            ReadGroupMembersLine(line);
                            //groups snapshot
                            break;
                    }
                    if (!_loadFullSnapshot && nInitialBlobs == 3)
                        break;//this is an admin snapshot
                }
                bRes = true;
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("ERROR: could not load snapshot {0}, error: {1}", fileName, ex.Message);
            }
            if (re != null)
                re.Close();
            return bRes;
        }
        public bool SaveToDisk(string _fileName)
        {
            bool bRes = false;
            string fileName = _fileName;
            if (_fileName == null)
            {
                if (isMachinePDC)
                    fileName = string.Format("{0}_{1}.dmsp", this.TimeStamp.ToString("yyyyMMddHHmmss"), domainName);
                else
                    fileName = string.Format("{0}.lcsp", machineName);
                fileName = string.Format("{0}\\{1}", snapshotFolder, fileName);
            }
            LANDETROLog.LogInfo("Saving snapshot to {0} for machine {1}..", fileName, machineName);
            StreamWriter wr = null;
            try
            {
                wr = new StreamWriter(fileName);
                //write the details - machine name, domain, PDC, is PDC, timestamp
                wr.WriteLine(ObfuscateText(string.Format("{0};{1};{2};{3};{4};", machineName, domainName, machinePDC ?? "", isMachinePDC.ToString(), timestamp.ToString("yyyyMMddHHmmss")), true));

                StringBuilder bld = new StringBuilder();


                //build the admin users list and write it to file as a line
                foreach (string s in adminUsers.Keys)
                {
                    bld.AppendFormat("{0};", s);
                }
                wr.WriteLine(ObfuscateText(bld.ToString(), true));

                //build the admin groups list and write it to file as a line
                bld.Length = 0;
                foreach (string s in localAdminGroups)
                {
                    bld.AppendFormat("{0};", s);
                }
                wr.WriteLine(ObfuscateText(bld.ToString(), true));

                bld.Length = 0;
                //iterate through the lists and write the groups with all members
                if (this.groupsAndUsers != null)
                {
                    foreach (GroupAccount grp in this.groupsAndUsers.Groups)
                    {
                        bld.AppendFormat("{0};", grp.Name);
                        foreach (string grpName in grp.GetMemberNames())
                        {
                            bld.AppendFormat("{0};", grpName);
                        }
                        wr.WriteLine(ObfuscateText(bld.ToString(), true));
                        bld.Length = 0;
                        wr.Flush();
                    }
                }
                bRes = true;
                this.isSnapshotChanged = false;
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected error saving snapshot to disk for machine {0}, error: {1}", machineName, ex.Message);
            }
            if (wr != null)
            {
                wr.Close();
                wr.Dispose();
            }
            return bRes;
        }
        /// <summary>
        /// Full refresh: it queries every group, builds groupsAndUsers and membersHash, derives the
        /// admin sets, saves the full file and then drops the full data. A reader created here uses
        /// null credentials. localAdminGroups is passed by ref, so the reader call may replace the
        /// list that RefreshSnapshot then walks.
        /// </summary>
        public void LoadSnapshotFromMachine()
        {
            LANDETROLog.LogInfo("Loading fresh snapshot from machine {0}..", machineName);
            try
            {
                if (reader == null)
                {
                    reader = new MachineDomainObject(machineName, true, null, null);
                    domainName = reader.Domain;
                    isMachinePDC = reader.IsDC;
                    machinePDC = reader.PDC;
                }
                //this should return ALL users and groups 
                Hashtable allGroups = new Hashtable();
                if (reader.IsDC)
                    timestamp = reader.ReadAllDomainGroups(ref localAdminGroups, ref allGroups);
                else
                    timestamp = reader.ReadAllLocalGroups(ref localAdminGroups, ref allGroups);
                
                groupsAndUsers = new SnapshotObjects();
                LANDETROLog.LogInfo("Created the groups and users member");
                // Chained per member. For groups G1 {u1}, hashStr becomes "G1", then hash("G1")
                // plus "u1", and the next group name is appended to that. The final hash therefore
                // depends on names, members and Hashtable enumeration order.
                string hashStr = "";
                //build the snapshot based on the result
                foreach (string grpName in allGroups.Keys)
                {
                    // Every group read here is stored as a domain account, whatever the machine
                    // type.
                    GroupAccount grpAcc = new GroupAccount(grpName, "", LocationType.domainAccount);
                    hashStr += grpName;
                    groupsAndUsers.AddGroupAccount(grpAcc);
                    List<string> users = (List<string>)allGroups[grpName];
                    foreach (string u in users)
                    {
                        grpAcc.AddMember(u);
                        hashStr = hashStr.GetHashCode().ToString() + u;
                    }
                }
                membersHash = hashStr.GetHashCode().ToString();
                //we must repopulate the snapshot automatically
                RefreshSnapshot();
                // Saving before the data is dropped keeps the full membership on disk, where later
                // edits reload it.
                SaveToDisk(null);
                RemoveFullInfoUsersFromSnapshot();
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected error loading fresh snapshot from machine {0}, error: {1}", machineName, ex.Message);
            }
        }

        //modifiers on the users
        /// <summary>
        /// add this user to this group
        /// </summary>
        /// <param name="_memberName"></param>
        /// <param name="_toGroupName"></param>
        public void AddMemberToGroup(string _memberName, string _toGroupName)
        {
            
            // Loads full data if it is not in memory. If the file cannot be opened, groupsAndUsers
            // stays null and the next line throws to the caller. An unknown group changes nothing
            // and sets no flag.
            this.LoadSnapshotFromDisk(null, true, false);
            Account acc = groupsAndUsers.GetAccountObject(_toGroupName);
            if (acc != null)
            {
                ((GroupAccount)acc).AddMember(_memberName);
                LANDETROLog.LogInfo("Added {1} to group {2} on machine {0}..", machineName, _memberName, _toGroupName);
                this.RefreshSnapshot();
                this.isSnapshotChanged = true;
            }
        }
        /// <summary>
        /// remove this user from this group
        /// </summary>
        /// <param name="_memberName"></param>
        /// <param name="_fromGroupName"></param>
        public void RemoveMemberFromGroup(string _memberName, string _fromGroupName)
        {
            // Same load-then-edit pattern as AddMemberToGroup; an unknown group leaves the
            // snapshot and the change flag untouched.
            this.LoadSnapshotFromDisk(null, true, false);
            Account acc = groupsAndUsers.GetAccountObject(_fromGroupName);
            if (acc != null)
            {
                ((GroupAccount)acc).RemoveMember(_memberName);
                LANDETROLog.LogInfo("Removed {1} from group {2} on machine {0}..", machineName, _memberName, _fromGroupName);
                this.RefreshSnapshot();
                this.isSnapshotChanged = true;
            }
        }
        /// <summary>
        /// create an empty group - no members
        /// </summary>
        /// <param name="_groupName"></param>
        public void CreateGroup(string _groupName)
        {
            // No RefreshSnapshot here, because a new empty group cannot add admins; its location
            // type follows the DC flag.
            this.LoadSnapshotFromDisk(null, true, false);
            GroupAccount grp = new GroupAccount(_groupName, "", isMachinePDC ? LocationType.domainAccount : LocationType.localAccount);
            groupsAndUsers.AddGroupAccount(grp);
            LANDETROLog.LogInfo("Added group {1} on machine {0}..", machineName, _groupName);
            this.isSnapshotChanged = true;
        }
        /// <summary>
        /// removes a user from the snapshot - it may be a group also
        /// </summary>
        /// <param name="_accountName"></param>
        public void DeleteUser(string _accountName)
        {
            // RefreshSnapshot afterwards drops the account from adminUsers if it was reached only
            // through groups.
            this.LoadSnapshotFromDisk(null, true, false);
            groupsAndUsers.RemoveUserAccount(_accountName);
            LANDETROLog.LogInfo("Removed user {1} on machine {0}..", machineName, _accountName);
            this.RefreshSnapshot();
            this.isSnapshotChanged = true;
        }
        /// <summary>
        /// delete a group from the snapshot
        /// </summary>
        /// <param name="_accountName"></param>
        public void DeleteGroup(string _accountName)
        {
            this.LoadSnapshotFromDisk(null, true, false);
            groupsAndUsers.RemoveGroupAccount(_accountName);
            // Removed from the root list before the refresh so the walk does not start from it.
            localAdminGroups.Remove(_accountName);
            LANDETROLog.LogInfo("Removed group {1} on machine {0}..", machineName, _accountName);
            this.RefreshSnapshot();
            this.isSnapshotChanged = true;
        }
        /// <summary>
        /// Exact key lookup with the Hashtable's default case-sensitive comparison. On a domain
        /// snapshot the keys carry a "DOMAIN\" prefix. The result is current only after a refresh
        /// or after loading the admin users line.
        /// </summary>
        public bool IsAdmin(string _userName)
        { 
            return adminUsers.ContainsKey(_userName);
        }

        /// <summary>
        /// Copies identity, credentials, membersHash and a new list of the domain groups. The admin
        /// sets start empty, there is no full data or reader, and the change flag is false, so the
        /// copy's hash usually differs from the original's.
        /// </summary>
        public AccountSnapshot Copy()
        {
            AccountSnapshot acc = new AccountSnapshot(timestamp);
            acc.adminUsers = Hashtable.Synchronized(new Hashtable());
            acc.localAdminGroups = new List<string>();
            acc.machineName = machineName;
            acc.machinePDC = machinePDC;
            acc.domainName = domainName;
            acc.isMachinePDC = isMachinePDC;
            acc.userName = userName;
            acc.password = password;
            acc.membersHash = membersHash;
            if (domainGroupsWhichAreLocalAdmins != null)
            {
                acc.domainGroupsWhichAreLocalAdmins = new List<string>();
                foreach (string s in domainGroupsWhichAreLocalAdmins)
                {
                    acc.domainGroupsWhichAreLocalAdmins.Add(s);
                }
            }
            acc.reader = null;//force the creation of a new one when required
            return acc;
        }
        /// <summary>
        /// Newer first: if this snapshot is later than other, the result is -1, so this one sorts
        /// ahead. A non-AccountSnapshot argument throws InvalidCastException, and null throws
        /// NullReferenceException.
        /// </summary>
        public int CompareTo(object _object)
        {
            AccountSnapshot other = (AccountSnapshot)_object;
            if (other.timestamp < this.timestamp)
                return -1;
            if (other.timestamp == this.timestamp)
                return 0;
            return 1;
        }
        
        private string GetTagFromExtTags(string _tags, uint _tagNumber)
        {
            string result = null;
            try
            {
                if (String.IsNullOrEmpty(_tags) || _tagNumber > 30)
                    return result;

                string tag = string.Format("%@{0}@", _tagNumber.ToString("00"));//like %@04@
                LANDETROLog.LogInfo("Searching for tag {0} in tags {1}", tag, _tags);
                int nPosTag = _tags.IndexOf(tag);
                if (nPosTag >= 0)
                {
                    string tagEnd = string.Format("~{0}~%", _tagNumber.ToString("00"));
                    int nPosEndTag = _tags.IndexOf(tagEnd);
                    if (nPosEndTag > 0)
                        result = _tags.Substring(nPosTag + tag.Length, nPosEndTag - nPosTag - tag.Length); 
                    else
                    {
                        LANDETROLog.LogWarning("Warning: ending of the tag {0} not found in {1}", tagEnd, _tags);
                        result = _tags.Substring(nPosTag + tag.Length);
                    }
                }
                else
                {
                    LANDETROLog.LogWarning("Warning: cannot find tag {0} in {1}", tag, _tags);
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected error getting tag {0} from {1} on machine {2}, error: {3}", _tagNumber, _tags, machineName, ex.Message);
            }
            return result;
        }
        
        private void GetTrusteeFromTags(string _tags, uint _tagNumberForDomain, uint _tagNumberForTrustee, out string _domain, out string _user)
        {
            _domain = GetTagFromExtTags(_tags, _tagNumberForDomain);
            _user = GetTagFromExtTags(_tags, _tagNumberForTrustee);
        }
        
        /// <summary>
        /// For membership event IDs in both ranges, tag 2 goes to _accountName and tag 3 to
        /// _targetAccount, and domain tag 4 is read and discarded. Other IDs in the ranges take
        /// _accountName from tag 1 and discard domain tag 2. IDs outside both ranges leave both
        /// null and still return true.
        /// </summary>
        private bool GetStringsFromTags(uint _eventID, string _relTags, out string _accountName, out string _targetAccount)
        {//get account name and target account if the case
            _targetAccount = null;
            _accountName = null;
            string sDomainName;
            bool bRes = false;
            try
            {
                if (_eventID >= 630 && _eventID <= 639)
                {//we have slightly different ext tag positions
                    switch (_eventID)
                    {
                        case 632:
                        case 633:
                        case 636:
                        case 637:
                            _accountName = GetTagFromExtTags(_relTags, 2);//add to local group 
                            GetTrusteeFromTags(_relTags, 4, 3, out sDomainName, out _targetAccount);//or domain group
                            break;
                        case 634:
                        case 635:
                        default:
                            GetTrusteeFromTags(_relTags, 2, 1, out sDomainName, out _accountName);//creation or deletion
                            break;
                    }
                }
                else if (_eventID >= 4726 && _eventID <= 4758)
                {
                    switch (_eventID)
                    {//we have slightly different ext tag positions
                        case 4728://a member was added to a security-enabled global group
                        case 4729://deleted from security-enabled global group
                        case 4732://added to security-enabled local group
                        case 4733://deleted from security-enabled local group
                            _accountName = GetTagFromExtTags(_relTags, 2);//group
                            GetTrusteeFromTags(_relTags, 4, 3, out sDomainName, out _targetAccount);//user
                            break;
                        default:
                            GetTrusteeFromTags(_relTags, 2, 1, out sDomainName, out _accountName);//creation or deletion of account
                            break;
                    }
                }

                // Upper-cased with invariant rules, so later lookups see one casing whatever the
                // event text used.
                if (_accountName != null)
                    _accountName =_accountName.ToUpperInvariant();
                if (_targetAccount != null)
                    _targetAccount = _targetAccount.ToUpperInvariant();
                bRes = true;//if we get here, we processed it
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected error getting strings from tags {0} for event {1} on machine {2}, error: {3}", _relTags, _eventID, machineName, ex.Message);
            }
            return bRes;
        }
        
        /// <summary>
        /// Applies one account event through the editing methods and sets timestamp to _when only
        /// for handled IDs; other IDs return true with no change. The result of GetStringsFromTags
        /// is ignored. False comes only from an exception in an edit, for example when the full
        /// data cannot be loaded.
        /// </summary>
        public bool ProcessEvent(uint _eventID, string _relExtTags, DateTime _when)
        {//get the event details from GetStringsFromTags
            bool bRes = false;
            try
            {
                string acc, targetAcc;
                GetStringsFromTags(_eventID, _relExtTags, out acc, out targetAcc);
                LANDETROLog.LogInfo("{4}: Processing event {0}, tags {3}, member:{1}, target:{2}", _eventID, acc ?? "", targetAcc ?? "", _relExtTags, machineName);
                switch (_eventID)
                {
                    case 630:
                    case 4726:
                        //a user account was deleted
                        DeleteUser(acc);
                        timestamp = _when;
                        break;
                    case 631:
                    case 635:
                    case 4727:
                    case 4731:
                        //a global group was created(only for DCs), a local group was created(only for machine)
                        CreateGroup(acc);
                        timestamp = _when;
                        break;
                    case 632:
                    case 636:
                    case 4728:
                    case 4732:
                        //a member was added to a global group or local group
                        AddMemberToGroup(acc, targetAcc);
                        timestamp = _when;
                        break;
                    case 633:
                    case 637:
                    case 4729:
                    case 4733:
                        //a member was removed from a global group or local group
                        RemoveMemberFromGroup(acc, targetAcc);
                        timestamp = _when;
                        break;
                    case 634:
                    case 638:
                    case 4730:
                    case 4734:
                        //a global group or local group was deleted
                        DeleteGroup(acc);
                        timestamp = _when;
                        break;
                }
                bRes = true;
                LANDETROLog.LogInfo("Finished processing event {0}, has snapshot changed: {1}", _eventID, isSnapshotChanged);
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected processing event {2} data error: {0}, {1}", ex.Message, ex.InnerException != null ? ex.InnerException.Message : "", _eventID);
            }
            return bRes;
        }

        /// <summary>
        /// Frees the full group data; the admin sets and membersHash remain, and the next editing
        /// call reloads the data from disk.
        /// </summary>
        public void RemoveFullInfoUsersFromSnapshot()
        {
            if (groupsAndUsers != null)
            {//clear full info
                groupsAndUsers.RemoveAll();
                groupsAndUsers = null;
            }
            LANDETROLog.LogInfo("Removed all users info from snapshot for {0}, at {1}", machineName, timestamp.ToString("G"));
        }
    }
}
