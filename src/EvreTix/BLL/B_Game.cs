/*
 * Thin wrappers over DBHelper for mobile pay records, game recharge records, game areas, games,
 * payments and GM SQL records. The two summing methods total paid recharge money for one game
 * area. isHidden also requires IsHidden=1, so it counts a subset of the rows that success counts.
 */
using System;
using System.Data;
using EvreTix.Common;
using EvreTix.Model;

namespace EvreTix.BLL
{
    public class B_MobilePay
    {
        public DataTable Select_Where(string where, string fields, string order)
        {
            // The where, field and order fragments go into the SQL unchanged, and any empty one is
            // omitted.
            return DBHelper.Select_Where("ZL_MobilePay", where, fields, order);
        }
    }

    /// <summary>
    /// 游戏充值记录（ZL_GM_Pay）
    /// </summary>
    public class B_GM_Pay
    {
        public DataTable Select_Where(string where, string fields, string order)
        {
            return DBHelper.Select_Where("ZL_GM_Pay", where, fields, order);
        }

        public int GetInsert(M_GM_Pay model)
        {
            return DBHelper.Insert("ZL_GM_Pay", model, "ID");
        }

        public M_GM_Pay GetPayBypmn(string paymentNum)
        {
            // Several rows can share a payment number. Sorting by ID descending makes Get return
            // the one with the highest ID.
            return DBHelper.Get<M_GM_Pay>("select * from ZL_GM_Pay where paymentNum=@p0 order by ID desc", paymentNum);
        }

        /// <summary>
        /// 该区已屏蔽的充值金额
        /// </summary>
        public double isHidden(int gmId, int areaId)
        {
            // A sum over no rows is NULL, which CDouble turns into 0.
            return DataConverter.CDouble(DBHelper.Scalar("select sum(Money) from ZL_GM_Pay where IsHidden=1 and Status=1 and GMID=@p0 and AreaID=@p1", gmId, areaId));
        }

        /// <summary>
        /// 该区全部已付充值金额
        /// </summary>
        public double success(int gmId, int areaId)
        {
            // This uses the same filter without the IsHidden test, so hidden recharges are
            // included.
            return DataConverter.CDouble(DBHelper.Scalar("select sum(Money) from ZL_GM_Pay where Status=1 and GMID=@p0 and AreaID=@p1", gmId, areaId));
        }
    }

    public class B_Game_Area
    {
        public M_Game_Area searchGArea(int id)
        {
            return DBHelper.Get<M_Game_Area>("select * from ZL_Game_Area where ID=@p0", id);
        }
    }

    public class B_Game
    {
        public DataTable searchGame(int id)
        {
            // The result is a DataTable rather than a model, and it is empty when no game has this
            // ID.
            return DBHelper.Query("select * from ZL_Game where ID=@p0", id);
        }
    }

    public class B_Payment
    {
        public int Add(M_Payment model)
        {
            // PaymentID is generated by the database and returned.
            return DBHelper.Insert("ZL_Payment", model, "PaymentID");
        }
    }

    public class B_GmSql
    {
        public int GetInsert(M_GmSql model)
        {
            return DBHelper.Insert("ZL_GmSql", model, "ID");
        }
    }
}
