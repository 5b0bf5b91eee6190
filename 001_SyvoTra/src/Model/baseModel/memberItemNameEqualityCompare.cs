/*
 * Treats two member items as equal when both their server uid and member id match, for use in
 * hash-based collections.
 */
namespace SyvoTra.Model.baseModel
{
    using System.Collections.Generic;

    public class memberItemNameEqualityCompare : IEqualityComparer<memberItem>
    {
        public bool Equals(memberItem x, memberItem y)
        {
            bool flag = false;
            if ((x.ServerUID == y.ServerUID) && (x.MemberID == y.MemberID))
            {
                flag = true;
            }
            return flag;
        }

        public int GetHashCode(memberItem obj)
        {
            // Equal server uid and member id give the same combined value, so items that Equals
            // matches share a hash code.
            return (obj.ServerUID + obj.MemberID).GetHashCode();
        }
    }
}
