// Stand-in for the library that reads a Windows machine's or domain controller's accounts,
// which can't be had here. It reads the machine from the text file "<machine name>.txt" in the
// folder named by the environment variable CHECKADMIN_MACHINES (the current folder when unset):
//   line 1: domain;PDC;whether this machine is a domain controller (True/False)
//   line 2: the groups that are admins here, ';'-separated
//   then one line a group: its name, then its members, ';'-separated
// Every name is handed back upper-cased.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace selmcrmi
{
    public class MachineDomainObject
    {
        private string fileName;

        public MachineDomainObject(string _machineName, bool _connect, string _user, string _password)
        {
            fileName = Path.Combine(Environment.GetEnvironmentVariable("CHECKADMIN_MACHINES") ?? "", _machineName + ".txt");
            UserName = _user;
            Password = _password;
            string[] header = Fields(ReadLines()[0]);
            Domain = header[0];
            PDC = header[1];
            IsDC = header[2] == "TRUE";
        }
        public string Domain { get; private set; }
        public string PDC { get; private set; }
        public bool IsDC { get; private set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        private string[] ReadLines()
        {
            return File.ReadAllLines(fileName);
        }
        private static string[] Fields(string _line)
        {
            return _line.ToUpperInvariant().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }
        public DateTime ReadAllLocalGroups(ref List<string> _adminGroups, ref Hashtable _groups)
        {
            string[] lines = ReadLines();
            _adminGroups = new List<string>(Fields(lines[1]));
            _groups = new Hashtable();
            for (int i = 2; i < lines.Length; i++)
            {
                string[] fields = Fields(lines[i]);
                if (fields.Length > 0)
                    _groups[fields[0]] = new List<string>(fields[1..]);
            }
            return DateTime.Now;
        }
        public DateTime ReadAllDomainGroups(ref List<string> _adminGroups, ref Hashtable _groups)
        {
            return ReadAllLocalGroups(ref _adminGroups, ref _groups);
        }
        public int HaveGroupsChangedOrUsersAdded(DateTime _sinceWhen)
        {
            return File.GetLastWriteTime(fileName) > _sinceWhen ? 1 : 0;
        }
    }
}
