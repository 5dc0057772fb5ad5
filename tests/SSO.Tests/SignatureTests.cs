/*
 * Tests signing and URL round trips of SSO request and response packets: a signature verifies only
 * with its key and unchanged fields, and FromCollection takes the packet's keys while skipping
 * unrelated ones.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using NewLife.SSO;
using Xunit;

namespace SSO.Tests
{
    public class SignatureTests
    {
        static SSORequest NewRequest()
        {
            SSORequest req = new SSORequest();
            req.Action = SSOAction.Logout;
            req.AppID = 7;
            req.UserToken = "ABC123";
            // A fixed time keeps the signed content the same on every run.
            req.Time = new DateTime(2026, 1, 2, 3, 4, 5).Ticks;
            // The return URL holds "?" and "&", so ToUrl has to escape it for the query round trip
            // to work.
            req.ReturnUrl = "http://client.example/page.aspx?a=1&b=2";
            return req;
        }

        [Fact]
        public void SignedRequestVerifiesOnlyWithItsKeyAndUnchangedFields()
        {
            SSORequest req = NewRequest();
            req.SignData("key-1");

            Assert.True(req.VerifyData("key-1"));
            Assert.False(req.VerifyData("key-2"));

            req.ReturnUrl = "http://evil.example/";
            Assert.False(req.VerifyData("key-1"));

            req = NewRequest();
            req.SignData("key-1");
            // Action is changed after signing to show it is covered by the signature too.
            req.Action = SSOAction.Login;
            Assert.False(req.VerifyData("key-1"));
        }

        [Fact]
        public void PacketsRoundTripThroughUrlIgnoringOtherKeys()
        {
            SSORequest req = NewRequest();
            req.SignData("key-1");

            // Unrelated keys on both sides of the packet's keys must not disturb parsing or
            // verification.
            NameValueCollection query = HttpUtility.ParseQueryString("page=3&" + req.ToUrl() + "&x=y");
            SSORequest back = new SSORequest();
            back.FromCollection(query);

            Assert.Equal(req.Action, back.Action);
            Assert.Equal(req.AppID, back.AppID);
            Assert.Equal(req.UserToken, back.UserToken);
            Assert.Equal(req.Time, back.Time);
            Assert.Equal(req.ReturnUrl, back.ReturnUrl);
            Assert.True(back.VerifyData("key-1"));

            // The server answers SSOResult.OK, the client tests SSOResult.Success.
            SSOResponse resp = new SSOResponse();
            resp.Result = SSOResult.OK;
            resp.UserID = 5;
            resp.Account = "admin";
            resp.UserToken = "T1";
            resp.Token = "sessionid";
            resp.Time = DateTime.Now.Ticks;
            resp.SignData("key-1");

            SSOResponse respBack = new SSOResponse();
            respBack.FromCollection(HttpUtility.ParseQueryString("from=home&" + resp.ToUrl()));

            // A result set to OK on the server side is asserted to read back as Success.
            Assert.Equal(SSOResult.Success, respBack.Result);
            Assert.Equal("admin", respBack.Account);
            Assert.Equal("sessionid", respBack.Token);
            Assert.True(respBack.VerifyData("key-1"));
        }
    }
}
