using System.Collections.Generic;

namespace CheckAdmin
{
    /// <summary>
    /// the full set of groups of a machine or a domain, with their members
    /// </summary>
    public class SnapshotObjects
    {
        /// <summary>
        /// keyed by group name with the default comparer, so lookups are case-sensitive.
        /// </summary>
        private Dictionary<string, GroupAccount> groups = new Dictionary<string, GroupAccount>();

        public IEnumerable<GroupAccount> Groups { get { return groups.Values; } }
        public void AddGroupAccount(GroupAccount _group)
        {
            // the indexer replaces a group of the same name instead of throwing.
            groups[_group.Name] = _group;
        }
        /// <summary>
        /// only groups are stored, so any other name gives null.
        /// </summary>
        public Account GetAccountObject(string _accountName)
        {
            GroupAccount grp;
            return groups.TryGetValue(_accountName, out grp) ? grp : null;
        }
        public bool IsGroup(string _accountName)
        {
            return groups.ContainsKey(_accountName);
        }
        /// <summary>
        /// users are kept only as member names, so removing one strips the name from every group.
        /// </summary>
        public void RemoveUserAccount(string _accountName)
        {
            foreach (GroupAccount grp in groups.Values)
                grp.RemoveMember(_accountName);
        }
        public void RemoveGroupAccount(string _accountName)
        {
            groups.Remove(_accountName);
            RemoveUserAccount(_accountName);//a deleted group is no longer a member anywhere
        }
        public void RemoveAll()
        {
            // members go with their groups, since they are stored only inside them.
            groups.Clear();
        }
    }
}
