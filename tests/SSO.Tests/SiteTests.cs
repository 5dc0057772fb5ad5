/*
 * xUnit cases that drive the sign-on server and the example client site over HTTP through a
 * Browser helper, reading each reply's Url, Location and Body and following redirects by hand.
 * Sign-on runs from the client page to the server's Auth.ashx and then to its Login.aspx form, and
 * comes back to the client with a signed answer in the query string. Sign-off, registration,
 * update, deletion and password change use the same round trip, started by posts to the client
 * page. Two cases build SSORequest and SSOResponse objects directly, to check that a wrong
 * signature, an old or future time, or another session's token is refused.
 */
using System;
using NewLife.Security;
using NewLife.SSO;
using Xunit;

namespace SSO.Tests
{
    // The jobs of both sites over HTTP, as a browser does them (see Sites). Each case uses its own
    // accounts, as the cases share the sites.
    public class SiteTests : IClassFixture<Sites>
    {
        /// <summary>
        /// Built once by xUnit through IClassFixture and shared by every case, so accounts made in
        /// one case remain for the others.
        /// </summary>
        readonly Sites sites;

        public SiteTests(Sites sites) { this.sites = sites; }

        String Page { get { return sites.Client + "Default.aspx"; } }

        /// <summary>
        /// The exact markup the client page prints for the signed-in account, used to check who the
        /// page shows.
        /// </summary>
        static String Shown(String account) { return "<span id=\"account\">" + account + "</span>"; }

        /// <summary>Signs on at the example page through the server's sign-in form.</summary>
        Browser SignOn(String account, String password)
        {
            // A new Browser has no server session, so the client's redirect goes through
            // Auth.ashx, and Follow lands on the sign-in form.
            Browser b = new Browser().Get(Page).Follow();
            Assert.Equal(sites.Server + "Login.aspx", b.Url);
            // A correct post redirects back to the client page with the answer, and Follow returns
            // the Browser on that page.
            return b.Post(sites.Server + "Login.aspx", "login=1&account=" + account + "&password=" + password).Follow();
        }

        [Fact]
        public void SignOnGoesThroughTheServerAndEndsWithTheClientShowingTheUser()
        {
            Browser b = new Browser().Get(Page);
            Assert.StartsWith(sites.Server + "Auth.ashx?", b.Location);
            Assert.Equal(sites.Server + "Login.aspx", b.Get(b.Location).Location);
            // A wrong password keeps the form open with its error text ("账号或密码不对！") rather than
            // redirecting.
            Assert.Contains("账号或密码不对！", b.Get(b.Location).Post(sites.Server + "Login.aspx", "login=1&account=admin&password=wrong").Body);

            b.Post(sites.Server + "Login.aspx", "login=1&account=admin&password=pw");
            Assert.StartsWith(Page + "?", b.Location);
            // A successful answer carries Result=0 in the query of the redirect to the client.
            Assert.Contains("Result=0", b.Location);
            Assert.Contains(Shown("admin"), b.Follow().Body);
            // A plain second visit shows the user with no redirect, so the client session keeps
            // the sign-on.
            Assert.Contains(Shown("admin"), b.Get(Page).Body);
        }

        [Fact]
        public void SignOffEndsBothSessions()
        {
            Browser b = SignOn("admin", "pw");
            Assert.Contains(Shown("admin"), b.Body);

            b.Post(Page, "do=logout");
            // Action=1 in the request is the sign-off; the server then redirects straight back to
            // the client page.
            Assert.StartsWith(sites.Server + "Auth.ashx?Action=1&", b.Location);
            Assert.Equal(Page, b.Get(b.Location).Location);
            // Back at the client nobody is signed in, and neither at the server: its form shows.
            Assert.Equal(sites.Server + "Login.aspx", b.Follow().Url);
        }

        [Fact]
        public void RegisteredUserSignsOnFindsAndUpdatesDetailsAndIsDeleted()
        {
            Browser admin = SignOn("admin", "pw");
            // The reply reports the new user's ID, so at least one nonzero digit must follow
            // "注册：".
            Assert.Matches("注册：[1-9]", admin.Post(Page, "do=reg&account=bob&password=pw2&nickname=Bobby&truename=Robert").Body);

            Browser bob = SignOn("bob", "pw2");
            Assert.Contains(Shown("bob"), bob.Body);
            Assert.Contains("<span id=\"truename\">Robert</span>", bob.Post(Page, "do=refresh").Body);
            Assert.Contains("更新：1", bob.Post(Page, "do=update&nickname=Bob").Body);
            Assert.Contains("<span id=\"nickname\">Bob</span>", bob.Post(Page, "do=refresh").Body);

            // The ID is read from bob's page as the last refresh shows it.
            String id = System.Text.RegularExpressions.Regex.Match(bob.Body, "<span id=\"id\">(\\d+)</span>").Groups[1].Value;
            // The test expects admin's delete of another user's ID to affect no rows and bob's own
            // delete to affect one.
            Assert.Contains("删除：0", admin.Post(Page, "do=delete&id=" + id).Body);
            Assert.Contains("删除：1", bob.Post(Page, "do=delete&id=" + id).Body);
            Assert.Contains("账号或密码不对！", new Browser().Post(sites.Server + "Login.aspx", "login=1&account=bob&password=pw2").Body);
        }

        [Fact]
        public void ChangePasswordGoesThroughTheServersChangePage()
        {
            // Signed in at the server already, so the sign-on needs no form.
            Browser b = new Browser().Post(sites.Server + "Login.aspx", "reg=1&account=carol&password=old&nickname=C");
            Assert.Contains(Shown("carol"), b.Get(Page).Follow().Body);

            b.Post(Page, "do=change");
            // Action=2 sends the user to the server's password change page.
            Assert.StartsWith(sites.Server + "Auth.ashx?Action=2&", b.Location);
            Assert.Equal(sites.Server + "Change.aspx", b.Follow().Url);
            b.Post(sites.Server + "Change.aspx", "old=old&password=new");
            Assert.StartsWith(Page + "?", b.Location);
            Assert.Contains(Shown("carol"), b.Follow().Body);

            Assert.Contains(Shown("carol"), SignOn("carol", "new").Body);
            // After the change, the old password fails in a fresh Browser that has no session.
            Assert.Contains("账号或密码不对！", new Browser().Post(sites.Server + "Login.aspx", "login=1&account=carol&password=old").Body);
        }

        [Fact]
        public void AuthRequestWithABadSignatureIsAnsweredWithSignError()
        {
            SSORequest req = new SSORequest();
            req.Action = SSOAction.Login;
            req.AppID = sites.AppID;
            req.ReturnUrl = Page;
            req.UserToken = "x";
            req.Time = DateTime.Now.Ticks;
            // Signing with a key other than sites.Key makes the server's signature check fail.
            req.SignData("not the key");

            String location = new Browser().Get(sites.Server + "Auth.ashx?" + req.ToUrl()).Location;
            Assert.StartsWith(Page + "?", location);
            Assert.Contains("Result=" + (Int32)SSOResult.SignError, location);

            // Without a return URL or a referrer the answer comes back to the server itself.
            req.ReturnUrl = null;
            req.SignData("not the key");
            location = new Browser().Get(sites.Server + "Auth.ashx?" + req.ToUrl()).Location;
            Assert.Contains("Result=" + (Int32)SSOResult.SignError, location);
        }

        [Fact]
        public void ClientTakesOnlyAFreshSignedAnswerForItsOwnSession()
        {
            // The first visit opens the client session whose hashed ID the answer must carry.
            Browser b = new Browser().Get(Page);
            String session = b.Cookies.GetCookies(new Uri(Page))["ASP.NET_SessionId"].Value;
            // Sends the client page an OK answer as the server would, with the given time, user
            // token and signing key, and returns the page body.
            Func<Int64, String, String, String> answer = (time, token, key) =>
            {
                SSOResponse resp = new SSOResponse();
                resp.Result = SSOResult.OK;
                resp.UserID = 42;
                resp.Account = "forged";
                resp.Token = "t";
                resp.UserToken = token;
                resp.Time = time;
                resp.SignData(key);
                return b.Get(Page + "?" + resp.ToUrl()).Body;
            };
            // The client expects UserToken to be the hash of its own session ID.
            String mine = DataHelper.Hash(session);

            // An answer 11 seconds old or 30 seconds ahead, one for another session, or one signed
            // with the wrong key leaves the page showing "未登录" (not signed in). Only the fresh
            // answer for this session, signed with sites.Key, is taken, even with a made-up
            // account.
            Assert.Contains("未登录", answer(DateTime.Now.AddSeconds(-11).Ticks, mine, sites.Key));
            Assert.Contains("未登录", answer(DateTime.Now.AddSeconds(30).Ticks, mine, sites.Key));
            Assert.Contains("未登录", answer(DateTime.Now.Ticks, DataHelper.Hash("another session"), sites.Key));
            Assert.Contains("未登录", answer(DateTime.Now.Ticks, mine, "not the key"));
            Assert.Contains(Shown("forged"), answer(DateTime.Now.Ticks, mine, sites.Key));
        }
    }
}
