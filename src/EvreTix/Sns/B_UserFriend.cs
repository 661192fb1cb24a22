/*
 * Stores a member's friend groups and friends through DBHelper, one method per insert or lookup.
 */
using EvreTix.Common;
using EvreTix.Model;

namespace EvreTix.Sns
{
    /// <summary>
    /// 好友分组（ZL_UserFriendGroup）与好友（ZL_UserFriend）
    /// </summary>
    public class B_UserFriend
    {
        public int InsertUserFriendGroup(M_UserFriendGroup group)
        {
            return DBHelper.Insert("ZL_UserFriendGroup", group, "ID");
        }

        /// <summary>
        /// 会员的默认分组
        /// </summary>
        public M_UserFriendGroup GetFriendGroupMoByUserID(int userId)
        {
            // Matches only groups with BlackGroup 2, ordered by ID, so when a user has several
            // such groups the one with the lowest ID comes first.
            return DBHelper.Get<M_UserFriendGroup>("select * from ZL_UserFriendGroup where UserID=@p0 and BlackGroup=2 order by ID", userId);
        }

        public int InsertUserFriend(M_UserFriendTable friend)
        {
            return DBHelper.Insert("ZL_UserFriend", friend, "ID");
        }
    }
}
