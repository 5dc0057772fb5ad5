/*
 * Checks the order in which the SSO web service rejects an auth header: a missing app ID, an
 * unknown app, a signature broken after signing, no token, and a token matching no session.
 */
using System;
using NewLife.SSO;
using NewLife.SSOServer;
using NewLife.SSOServer.Entities;
using Xunit;

namespace SSO.Tests
{
    // The header checks of the web service that ServerRulesTests does not reach: the application
    // in the header (CheckAuth) and the user's token (CheckUserAuth).
    public class AuthHeaderTests
    {
        [Fact]
        public void HeaderNeedsAKnownAppUnchangedFieldsAndASignedInUsersToken()
        {
            BizApp app = new BizApp();
            app.Name = "header";
            app.Key = Guid.NewGuid().ToString("N");
            app.Save();
            // Builds a header for any app ID, with user 7 and the current time, signed with the
            // saved app's key.
            Func<Int32, SSOAuthHeader> header = appID =>
            {
                SSOAuthHeader h = new SSOAuthHeader();
                h.AppID = appID;
                h.UserID = 7;
                h.Time = DateTime.Now;
                h.SignData(app.Key);
                return h;
            };
            SSOService service = new SSOService();
            // Returns the message of the SSOException that FindUserDetail is expected to throw for
            // the current header.
            Func<String> call = () => Assert.Throws<SSOException>(() => service.FindUserDetail()).Message;

            service.AuthHeader = header(0);
            Assert.Equal("没有设置应用系统！", call());
            service.AuthHeader = header(Int32.MaxValue);
            Assert.Equal("没有找到应用系统！", call());
            service.AuthHeader = header(app.ID);
            // UserID is changed after signing, so the signature no longer matches the fields.
            service.AuthHeader.UserID = 8;
            Assert.Equal("身份验证失败！", call());

            service.AuthHeader = header(app.ID);
            Assert.Equal("没有系统令牌！", call());
            service.AuthHeader.Token = "no such session";
            // The header is signed again after the token is set, so the signature passes and the
            // failure can only come from the token lookup.
            service.AuthHeader.SignData(app.Key);
            Assert.Equal("用户身份验证失败！", call());
        }
    }
}
