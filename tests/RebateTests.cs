/*
 * Checks the three affiliate order callbacks, which store an order in ZL_RebateOrder and split its
 * commission into a member rebate and two page-owner rebates. Seed builds a member on a page whose
 * owner and the owner's parent are members too, plus a shop with its own rates. Each callback
 * helper sends a GET with fixed amounts, and the tests read back the order row and the three
 * balances. The member's share is the commission times the group's RebateRate, except that group 2
 * members get the shop's RebateRate. The owner and the parent then share the remainder at the
 * shop's page rates. In these tests only paid orders move balances, and a repeated callback
 * updates its order and pays once.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace EvreTix.Tests
{
    /// <summary>Affiliate order callbacks: linktech_data, Yiqifa_data and Weiyi_data.</summary>
    public class RebateTests
    {
        readonly Site site = new Site();

        // The schema's groups: 1 has RebateRate 0.5, 2 has 0.6.
        static int User(int group, double rebates, double siteRebates, int pageId) =>
            Convert.ToInt32(Site.Db("insert into ZL_User (UserName, GroupID, RebatesBalance, SiteRebateBalance, PageId) values (@p0, @p1, @p2, @p3, @p4) returning UserID",
                Site.Unique("rb"), group, rebates, siteRebates, pageId));

        /// <summary>A member (balance 3) on the page of owner (site balance 1) whose parent has 2; a shop with RebateRate 0.2, PageRebateRate 0.3, PrantPageRebate 0.1.</summary>
        static (int member, int owner, int parent, string shop, int shopId) Seed(int group)
        {
            // The owner starts with site balance 1 and the parent with 2, so the later
            // site-balance asserts show just what each callback added.
            int owner = User(1, 0, 1, 0), parent = User(1, 0, 2, 0);
            // The page row links the owner as UserID and the parent as ParentUserID; the member
            // joins through PageId.
            int page = Convert.ToInt32(Site.Db("insert into ZL_Page (UserID, ParentUserID) values (@p0, @p1) returning ID", owner, parent));
            string shop = Site.Unique("shop");
            // Rates 0.2, 0.3 and 0.1 are fixed here and reappear in every worked amount below.
            int shopId = Convert.ToInt32(Site.Db("insert into ZL_Shopsite (ShopName, RebateRate, PageRebateRate, PrantPageRebate) values (@p0, 0.2, 0.3, 0.1) returning id", shop));
            // The member starts with rebate balance 3.
            return (User(group, 3, 0, page), owner, parent, shop, shopId);
        }

        static Dictionary<string, object> Order(string no) => Site.Row("select * from ZL_RebateOrder where OrderNo=@p0", no);

        static void Balances(int id, double rebates, double siteRebates)
        {
            var u = Site.Row("select RebatesBalance, SiteRebateBalance from ZL_User where UserID=@p0", id);
            // Compared to six decimal places, since sums such as 2.5 + 3 come back as double.
            Assert.Equal(rebates, (double)u["RebatesBalance"], 6);
            Assert.Equal(siteRebates, (double)u["SiteRebateBalance"], 6);
        }

        static void Money(Dictionary<string, object> o, double commision, double profile, double parent, double parentP)
        {
            Assert.Equal(commision, (double)o["Commision"], 6);
            Assert.Equal(profile, (double)o["ProfileMoney"], 6);
            Assert.Equal(parent, (double)o["ParentRebate"], 6);
            Assert.Equal(parentP, (double)o["ParentPRebate"], 6);
        }

        /// <summary>
        /// commision 1000 and prod_money 1250 are in cents; feed_back carries the member id, and
        /// status A pays, R stays pending and F voids.
        /// </summary>
        string Yiqifa(string no, string shop, int member, string status) =>
            site.Get($"/API/Yiqifa_data.aspx?order_time=2024-03-15%2010:20:30&wid={shop}&order_no={no}&prod_name=x&prod_count=2&prod_money=1250&commision=1000&feed_back={member}&status={status}");

        /// <summary>
        /// commission 2000 and price 500 are in cents, for 3 items; uid is the member, merchantid
        /// the shop, and stat 1 pays while 0 and 2 do not.
        /// </summary>
        string Weiyi(string no, string shop, int member, string stat) =>
            site.Get($"/API/Weiyi_data.aspx?cdate=2024-03-16%2008:00:00&websitid=W7&uid={member}&merchantid={shop}&orderid={no}&pid=1&pnum=3&price=500&sumprice=1500&unit=u&mper=1&commission=2000&stat={stat}");

        /// <summary>
        /// comm 1000 and price 300 are kept as whole units with no division by 100, as the stored
        /// 1000 and 300 show; u_id is the member.
        /// </summary>
        string Linktech(string no, string shop, int member) =>
            site.Get($"/API/linktech_data.aspx?yyyymmdd=20240315&hhmiss=102030&o_cd={no}&m_id={shop}&mbr_id=m&comm=1000&u_id={member}&p_cd=p&it_cnt=2&price=300&c_cd=c");

        [Fact]
        public void LinktechStoresTheOrderAndPaysNothing()
        {
            var s = Seed(1);
            string no = Site.Unique("LT");
            // This callback answers an empty body and stores state 0, so the balances stay 3 and
            // 1.
            Assert.Equal("", Linktech(no, s.shop, s.member));
            var o = Order(no);
            Assert.Equal("领克特", o["UnionId"]);
            // Only the date in yyyymmdd is kept; hhmiss does not reach OrderData.
            Assert.Equal(new DateTime(2024, 3, 15), o["OrderData"]);
            Assert.Equal(s.shopId.ToString(), o["Shopsite"]);
            Assert.Equal(s.member.ToString(), o["UserId"]);
            // comm 1000; 1000 * 0.5 = 500; (1000 - 500) * 0.3 = 150; (1000 - 500) * 0.1 = 50
            Money(o, 1000, 500, 150, 50);
            Assert.Equal(0, o["OrderState"]);
            Assert.Equal(2, o["MerNum"]);
            Assert.Equal(300.0, o["MerPrice"]);
            // 600 is price 300 times it_cnt 2.
            Assert.Equal(600.0, o["MerSumPrice"]);
            Assert.Equal(600.0, o["OrderMoney"]);
            Balances(s.member, 3, 0);
            Balances(s.owner, 0, 1);
        }

        [Fact]
        public void YiqifaPaidOrderPaysMemberOwnerAndParent()
        {
            var s = Seed(1);
            string no = Site.Unique("YQ");
            // Yiqifa acknowledges with "1".
            Assert.Equal("1", Yiqifa(no, s.shop, s.member, "A"));
            var o = Order(no);
            Assert.Equal("亿起发", o["UnionId"]);
            Assert.Equal(new DateTime(2024, 3, 15, 10, 20, 30), o["OrderData"]);
            Assert.Equal(s.shop, o["WebsiteId"]);
            Assert.Equal(s.shopId.ToString(), o["Shopsite"]);
            // 1000 cents = 10; 10 * 0.5 = 5; (10 - 5) * 0.3 = 1.5; (10 - 5) * 0.1 = 0.5
            Money(o, 10, 5, 1.5, 0.5);
            Assert.Equal(s.owner.ToString(), o["ParentUser"]);
            Assert.Equal(s.parent.ToString(), o["ParentPUser"]);
            Assert.Equal(1, o["OrderState"]);
            // 1250 cents per item is 12.5, and two items make 25, which is also stored as
            // OrderMoney.
            Assert.Equal(12.5, (double)o["MerPrice"], 6);
            Assert.Equal(25, (double)o["MerSumPrice"], 6);
            Assert.Equal(25, (double)o["OrderMoney"], 6);
            // Member 3 + 5 = 8, owner 1 + 1.5 = 2.5, parent 2 + 0.5 = 2.5.
            Balances(s.member, 8, 0);
            Balances(s.owner, 0, 2.5);
            Balances(s.parent, 0, 2.5);
        }

        [Fact]
        public void WeiyiPaidOrderPaysMemberOwnerAndParent()
        {
            var s = Seed(1);
            string no = Site.Unique("WY");
            // Weiyi acknowledges with "[success]".
            Assert.Equal("[success]", Weiyi(no, s.shop, s.member, "1"));
            var o = Order(no);
            Assert.Equal("唯一", o["UnionId"]);
            Assert.Equal(new DateTime(2024, 3, 16, 8, 0, 0), o["OrderData"]);
            Assert.Equal(s.shopId.ToString(), o["Shopsite"]);
            // 2000 cents = 20; 20 * 0.5 = 10; (20 - 10) * 0.3 = 3; (20 - 10) * 0.1 = 1
            Money(o, 20, 10, 3, 1);
            Assert.Equal(s.owner.ToString(), o["ParentUser"]);
            Assert.Equal(s.parent.ToString(), o["ParentPUser"]);
            Assert.Equal(1, o["OrderState"]);
            Assert.Equal(3, o["MerNum"]);
            Assert.Equal(5, (double)o["MerPrice"], 6);
            Assert.Equal(15, (double)o["MerSumPrice"], 6);
            Assert.Equal(15, (double)o["OrderMoney"], 6);
            // Member 3 + 10 = 13, owner 1 + 3 = 4, parent 2 + 1 = 3.
            Balances(s.member, 13, 0);
            Balances(s.owner, 0, 4);
            Balances(s.parent, 0, 3);
        }

        [Fact]
        public void RepeatedCallbackUpdatesTheSameOrder()
        {
            var s = Seed(1);
            string no = Site.Unique("YQ");
            // Status R stores the order with state 0 and pays nothing.
            Assert.Equal("1", Yiqifa(no, s.shop, s.member, "R"));
            int id = (int)Order(no)["Id"];
            Assert.Equal(0, Order(no)["OrderState"]);
            Balances(s.member, 3, 0);

            // The paid callback for the same OrderNo updates that row (same Id, still one row) and
            // only now pays: member 3 + 5, owner 1 + 1.5.
            Assert.Equal("1", Yiqifa(no, s.shop, s.member, "A"));
            Assert.Equal(1L, Site.Db("select count(*) from ZL_RebateOrder where OrderNo=@p0", no));
            Assert.Equal(id, Order(no)["Id"]);
            Assert.Equal(1, Order(no)["OrderState"]);
            Balances(s.member, 8, 0);
            Balances(s.owner, 0, 2.5);

            // a paid order sent again pays nothing more, on either page
            Assert.Equal("1", Yiqifa(no, s.shop, s.member, "A"));
            string wy = Site.Unique("WY");
            Weiyi(wy, s.shop, s.member, "1");
            Weiyi(wy, s.shop, s.member, "1");
            // Only the first of the two paid Weiyi calls pays, and the repeated A paid nothing:
            // member 8 + 10, owner 2.5 + 3.
            Balances(s.member, 8 + 10, 0);
            Balances(s.owner, 0, 2.5 + 3);
        }

        [Fact]
        public void VoidOrOtherStatusPaysNothing()
        {
            var s = Seed(1);
            string yq = Site.Unique("YQ"), wy = Site.Unique("WY"), wy0 = Site.Unique("WY");
            // F and stat 2 give state 2 and stat 0 gives state 0; none of them moves a balance.
            Assert.Equal("1", Yiqifa(yq, s.shop, s.member, "F"));
            Assert.Equal("[success]", Weiyi(wy, s.shop, s.member, "2"));
            Assert.Equal("[success]", Weiyi(wy0, s.shop, s.member, "0"));
            Assert.Equal(2, Order(yq)["OrderState"]);
            Assert.Equal(2, Order(wy)["OrderState"]);
            Assert.Equal(0, Order(wy0)["OrderState"]);
            Balances(s.member, 3, 0);
            Balances(s.owner, 0, 1);
            Balances(s.parent, 0, 2);
        }

        [Fact]
        public void UnknownShopKeepsTheGivenName()
        {
            var s = Seed(1);
            string shop = Site.Unique("noshop"), lt = Site.Unique("LT"), yq = Site.Unique("YQ"), wy = Site.Unique("WY");
            // All three callbacks name a shop that is not in ZL_Shopsite.
            Linktech(lt, shop, s.member);
            Yiqifa(yq, shop, s.member, "A");
            Weiyi(wy, shop, s.member, "1");
            Assert.Equal(shop, Order(lt)["Shopsite"]);
            Assert.Equal(shop, Order(yq)["Shopsite"]);
            Assert.Equal("W7", Order(wy)["Shopsite"]); // Weiyi keeps its websitid
            // the member's group rate still applies; no shop, no owner rebates
            Money(Order(lt), 1000, 500, 0, 0);
            Money(Order(yq), 10, 5, 0, 0);
            // Only the paid Yiqifa (5) and Weiyi (10) reach the member, and Linktech's 500 is
            // never paid; the owner and parent keep 1 and 2.
            Balances(s.member, 3 + 5 + 10, 0);
            Balances(s.owner, 0, 1);
            Balances(s.parent, 0, 2);
        }

        [Fact]
        public void GroupTwoMemberGetsTheShopsRate()
        {
            var s = Seed(2);
            string no = Site.Unique("WY");
            Assert.Equal("[success]", Weiyi(no, s.shop, s.member, "1"));
            // 20 * 0.6 = 12 for the owners: (20 - 12) * 0.3 = 2.4, (20 - 12) * 0.1 = 0.8; member 20 * 0.2 = 4
            Money(Order(no), 20, 4, 2.4, 0.8);
            // Member 3 + 4 = 7, owner 1 + 2.4 = 3.4, parent 2 + 0.8 = 2.8.
            Balances(s.member, 7, 0);
            Balances(s.owner, 0, 3.4);
            Balances(s.parent, 0, 2.8);
        }
    }
}
