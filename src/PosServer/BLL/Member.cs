/*
 * Answers a member-card query by using the request's shop id and card id to look up one row in the
 * table named by Table, then returns either that member or a not-found message as JSON. Member_Yun
 * reuses the same query but overrides Table, so only the table read changes.
 */
using System.Data;
using Newtonsoft.Json;
using PosServer.DAL;
using PosServer.Model;

namespace PosServer.BLL
{
    /// <summary>
    /// 会员(本地产品: 表 member)
    /// </summary>
    public class Member
    {
        private static MemberDal _dal = new MemberDal();

        protected virtual string Table
        {
            get { return "member"; }
        }

        #region Query
        public string Query<T>(T request)
        {
            // Query expects a Request<MemberQueryRequest>; with any other T the as-cast yields
            // null and reading req.ShopID throws.
            Request<MemberQueryRequest> req = request as Request<MemberQueryRequest>;
            DataTable dt = _dal.SelectByCard(Table, req.ShopID, req.Data.card_id);

            Response<MemberQueryResponse> result = new Response<MemberQueryResponse>();
            // Only the first row is used, so if a shop holds the same card twice, the later rows
            // are ignored.
            if (dt.Rows.Count > 0)
            {
                result.Code = Codes.SUCCESS;
                result.Data = new MemberQueryResponse { card_id = dt.Rows[0]["card_id"].ToString(), vip_name = dt.Rows[0]["vip_name"].ToString() };
            }
            else
            {
                result.Code = Codes.FAILED;
                result.Message = "会员卡[" + req.Data.card_id + "]不存在";
            }
            return JsonConvert.SerializeObject(result);
        }
        #endregion
    }

    /// <summary>
    /// 会员(云产品 sxposflag10 / eShopXN6: 表 member_yun)
    /// </summary>
    public class Member_Yun : Member
    {
        protected override string Table
        {
            get { return "member_yun"; }
        }
    }
}
