/*
 * Adds a site member to the forum's DZ_Members table, so the account also exists on the forum
 * side.
 */
using EvreTix.Common;
using EvreTix.Model;

namespace EvreTix.DZNT
{
    public class UserBll
    {
        /// <summary>
        /// 会员写入论坛会员表
        /// </summary>
        public static bool AddDZUser(M_UserInfo user, bool sex)
        {
            // The password is passed through StringHelper.MD5 before storage. Gender is stored as
            // 1 when sex is true and 0 otherwise. The registration date comes from the database's
            // now(), and credits start at 0. The method returns true only when at least one row
            // was inserted.
            return DBHelper.Exec("insert into DZ_Members (username, password, email, gender, regdate, credits) values (@p0, @p1, @p2, @p3, now(), 0)",
                user.UserName, StringHelper.MD5(user.UserPwd), user.Email, sex ? 1 : 0) > 0;
        }
    }
}
