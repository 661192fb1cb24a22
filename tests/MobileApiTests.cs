/*
 * Exercises the mobile-pay callback. A caller is recognised by its referrer, or without one by its
 * address, in ZL_MobilePay. It sends a pay command that names an area and a game account, and the
 * page records a ZL_GM_Pay order and a ZL_Payment row. It may also queue the area's SQL in
 * ZL_GmSql and mark the order hidden. Link and Area seed a caller and a game with one area, and
 * Pay sends the GET with the chosen referrer. In these tests the page answers "ok" for new and
 * repeated payments and "Error" for an unknown caller or a command without an area.
 */
using System;
using System.Net.Http;
using Xunit;

namespace EvreTix.Tests
{
    public class MobileApiTests
    {
        readonly Site site = new Site();

        /// <summary>A mobile-pay link (returned as referrer URL), a game and an area of it.</summary>
        static string Link() =>
            "http://gw.example" + Site.Db("insert into ZL_MobilePay (LinkUrl) values (@p0) returning LinkUrl", "/" + Site.Unique("gw"));

        /// <summary>
        /// Doff belongs to the game and the rest to the area; scale multiplies money into points,
        /// PointMax with Condition decides whether Sqlstr is queued, and empty rules make the page
        /// fall back to the config file.
        /// </summary>
        static int Area(int doff, int scale, int pointMax, int condition, string sql, string rules = "")
        {
            int game = (int)Site.Db("insert into ZL_Game (GameName, Doff) values (@p0, @p1) returning ID", Site.Unique("game"), doff);
            return (int)Site.Db("insert into ZL_Game_Area (gID, AreaName, ServerIP, CommPort, ExchangeScale, PointMax, Condition, Sqlstr, Rules) " +
                "values (@p0, 'area', '10.1.2.3', '7001', @p1, @p2, @p3, @p4, @p5) returning ID", game, scale, pointMax, condition, sql, rules);
        }

        /// <summary>
        /// Passing a null referrer is how CallerByAddressAndCmdWithoutArea tests the address
        /// fallback.
        /// </summary>
        string Pay(string referrer, string query) =>
            site.Send(HttpMethod.Get, "/API/MobileApi.aspx?" + query, referrer: referrer).Content.ReadAsStringAsync().Result;

        static long Count(string table, string seq) =>
            (long)Site.Db("select count(*) from " + table + " where paymentNum=@p0", seq);

        [Fact]
        public void RechargeStoresPaymentAndPendingSql()
        {
            // The SQL text is made unique so that its ZL_GmSql row can be found by ExecuteSql
            // alone.
            string sql = Site.Unique("update t set v=1 --");
            int area = Area(0, 10, 500, 1, sql);
            string seq = Site.Unique("S");
            // cmd is pay<area<account with %3C URL-encoding the separator; xMoney 60 at scale 10
            // gives the 600 points asserted below.
            Assert.Equal("ok", Pay(Link() + "?from=gw", "cmd=pay%3C" + area + "%3Cbob&xMoney=60&seq=" + seq + "&mobile=13800000000&post_x=px1"));

            var gm = Site.Row("select * from ZL_GM_Pay where paymentNum=@p0", seq);
            Assert.Equal(area, gm["AreaID"]);
            // GameID is not in the request; it is read back from the area row.
            Assert.Equal(Site.Db("select gID from ZL_Game_Area where ID=@p0", area), gm["GameID"]);
            Assert.Equal("10.1.2.3", gm["GameIP"]);
            Assert.Equal(7001, gm["GamePort"]);
            Assert.Equal("bob", gm["GameUser"]);
            Assert.Equal(60.0, gm["Money"]);
            Assert.Equal(600, gm["Points"]);
            Assert.Equal(1, gm["Status"]);
            Assert.Equal(0, gm["IsHidden"]);
            Assert.Equal(1, gm["Ismobile"]);
            Assert.Equal("13800000000", gm["Mobile"]);
            Assert.Equal("px1", gm["Post_x"]);

            var pay = Site.Row("select * from ZL_Payment where PaymentNum=@p0", seq);
            Assert.Equal("游戏手机支付", pay["Remark"]);
            // Payment amounts are decimal while ZL_GM_Pay's Money is double, hence 60m here
            // against 60.0 above.
            Assert.Equal(60m, pay["MoneyPay"]);
            Assert.Equal(60m, pay["MoneyTrue"]);
            Assert.Equal(1, pay["Status"]);

            // Condition 1: the payment's 600 points reach PointMax 500 (its money 60 does not)
            var gs = Site.Row("select * from ZL_GmSql where ExecuteSql=@p0", sql);
            Assert.Equal(area, gs["ExecuteGid"]);
            // The SQL is queued, not run: IsExecute stays 0.
            Assert.Equal(0, gs["IsExecute"]);

            // the same seq again is acknowledged and not recorded twice
            Assert.Equal("ok", Pay(Link(), "cmd=pay%3C" + area + "%3Cbob&xMoney=60&seq=" + seq));
            // The repeat comes from a second registered link and without the mobile fields, yet it
            // is still matched by seq alone.
            Assert.Equal(1L, Count("ZL_GM_Pay", seq));
            Assert.Equal(1L, Count("ZL_Payment", seq));
        }

        [Fact]
        public void ConditionNotReachedStoresNoSql()
        {
            // Condition 0 compares the money (60), not the points (600), with PointMax 500
            string sql = Site.Unique("update t set v=2 --");
            int area = Area(0, 10, 500, 0, sql);
            string seq = Site.Unique("S");
            Assert.Equal("ok", Pay(Link(), "cmd=pay%3C" + area + "%3Cann&xMoney=60&seq=" + seq));
            Assert.Equal(1L, Count("ZL_GM_Pay", seq));
            // The order itself was stored, but no ZL_GmSql row holds this SQL text.
            Assert.Equal(0L, (long)Site.Db("select count(*) from ZL_GmSql where ExecuteSql=@p0", sql));
        }

        [Fact]
        public void UnknownCallerIsRefused()
        {
            // Scale 1 and PointMax 0; only the caller differs from a valid request.
            int area = Area(0, 1, 0, 0, "x");
            string seq = Site.Unique("S");
            // This referrer was never inserted into ZL_MobilePay, so the page answers Error and
            // records neither row.
            Assert.Equal("Error", Pay("http://gw.example/" + Site.Unique("nolink"), "cmd=pay%3C" + area + "%3Cann&xMoney=5&seq=" + seq));
            Assert.Equal(0L, Count("ZL_GM_Pay", seq));
            Assert.Equal(0L, Count("ZL_Payment", seq));
        }

        [Fact]
        public void CallerByAddressAndCmdWithoutArea()
        {
            // without a referrer the client's address is the link
            int link = (int)Site.Db("insert into ZL_MobilePay (LinkUrl) values ('127.0.0.1') returning ID");
            // The finally deletes the address row even when an assertion fails, so it does not
            // outlive this test.
            try
            {
                string seq = Site.Unique("S");
                // A cmd with no <area part is refused even from a known caller, and nothing is
                // stored.
                Assert.Equal("Error", Pay(null, "cmd=pay&xMoney=5&seq=" + seq));
                Assert.Equal(0L, Count("ZL_GM_Pay", seq));
                Assert.Equal(0L, Count("ZL_Payment", seq));
                // A request with no cmd at all is refused too.
                Assert.Equal("Error", Pay(null, "xMoney=5&seq=" + seq));
            }
            finally
            {
                Site.Db("delete from ZL_MobilePay where ID=@p0", link);
            }
        }

        /// <summary>Pays into a new area that has earlier shown 100 and hidden 10 (of 110 paid); the new order's IsHidden.</summary>
        object PayHidden(string rules)
        {
            // Game Doff 1, PointMax 1000 with condition 0, so the 20 paid queues nothing; the two
            // earlier orders are inserted directly, 100 shown two days ago and 10 hidden one day
            // ago.
            int area = Area(1, 1, 1000, 0, "x", rules);
            string sql = "insert into ZL_GM_Pay (AreaID, GMID, Money, PayTime, Status, IsHidden) values (@p0, 0, @p1, @p2, 1, @p3)";
            Site.Db(sql, area, 100.0, DateTime.Now.AddDays(-2), 0);
            Site.Db(sql, area, 10.0, DateTime.Now.AddDays(-1), 1);
            string seq = Site.Unique("S");
            Assert.Equal("ok", Pay(Link(), "cmd=pay%3C" + area + "%3Cann&xMoney=20&seq=" + seq));
            // Returns the raw IsHidden value, which the callers compare with the int 1.
            return Site.Db("select IsHidden from ZL_GM_Pay where paymentNum=@p0", seq);
        }

        // last shown payment 2 days ago (> doff 0 days); no shown money in the last 0 days (0 > money -1);
        // 1 hidden payment in the last 7 days (< degree 2); hidden 10 of 110 paid (< ratio)
        const string Rules = "<GameConfig><isopen>open</isopen><ratio>50</ratio><doff>0</doff><unit>day</unit>" +
            "<distance>7</distance><type>1</type><degree>2</degree><money>-1</money></GameConfig>";

        [Fact]
        public void GetHiddenHidesPaymentByAreaRules()
        {
            // With every rule in Rules met, the new order gets IsHidden 1.
            Assert.Equal(1, PayHidden(Rules));
            // 48 hours since the last shown payment, not the hours part (0) of the time since
            Assert.Equal(1, PayHidden(Rules.Replace(">day<", ">hour<")));
        }

        [Fact]
        public void GetHiddenTakesGameConfigWhenAreaHasNoRules()
        {
            // Empty area rules make the page read config/GameConfig.config, given here as the same
            // rules with ratio 10; hidden 10 of 110 paid is about 9 percent, still under it.
            Site.WithFile("config/GameConfig.config", s => Rules.Replace("<ratio>50</ratio>", "<ratio>10</ratio>"), () => Assert.Equal(1, PayHidden("")));
        }
    }
}
