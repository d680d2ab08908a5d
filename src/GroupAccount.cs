/*
 * A group account that keeps its members' names in a list, so each name is stored at most once and
 * removing an absent name does nothing.
 */
using System.Collections.Generic;

namespace CheckAdmin
{
    public class GroupAccount : Account
    {
        private List<string> members = new List<string>();

        public GroupAccount(string _name, string _description, LocationType _location)
            : base(_name, _description, _location)
        {
        }
        public void AddMember(string _memberName)
        {
            if (!members.Contains(_memberName))
                members.Add(_memberName);
        }
        public void RemoveMember(string _memberName)
        {
            members.Remove(_memberName);
        }
        /// <summary>
        /// Returns the list itself, so a caller that changes it changes the group's members.
        /// </summary>
        public List<string> GetMemberNames()
        {
            return members;
        }
    }
}
