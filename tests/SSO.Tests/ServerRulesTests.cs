/*
 * Exercises SSOService and UserMember rules directly: header checks on Regist, login with
 * client-side hash rounds, and updates from a client's copy of a user. NewApp and Header supply a
 * fresh enabled application and a header signed with any key.
 */
using System;
using NewLife.SSO;
using NewLife.SSOServer;
using NewLife.SSOServer.Entities;
using NewLife.Security;
using Xunit;

namespace SSO.Tests
{
    // Server rules that need no HTTP. The entities store their rows under the test's base
    // directory (folder SSO), so every case makes its own application and accounts.
    public class ServerRulesTests
    {
        /// <summary>
        /// Each call saves a new enabled application with a random key, so the tests share no
        /// application rows.
        /// </summary>
        static BizApp NewApp()
        {
            BizApp app = new BizApp();
            app.Name = "test";
            app.Key = Guid.NewGuid().ToString("N");
            app.IsEnable = true;
            app.Save();
            return app;
        }

        /// <summary>
        /// Signing with a key other than the app's gives a header that fails the server's signature
        /// check.
        /// </summary>
        static SSOAuthHeader Header(BizApp app, String key)
        {
            SSOAuthHeader header = new SSOAuthHeader();
            header.AppID = app.ID;
            header.Time = DateTime.Now;
            header.SignData(key);
            return header;
        }

        [Fact]
        public void RegistChecksTheHeaderSignsItsAnswerAndFindsAnIDCardAccountAgain()
        {
            BizApp app = NewApp();
            // Ticks keeps the account unique per run, and padding to 18 characters lets
            // FindByIDCardNumber find it afterwards.
            String account = DateTime.Now.Ticks.ToString().PadLeft(18, '1');

            SSOService service = new SSOService();
            Assert.Equal("没有验证头！", Assert.Throws<SSOException>(() => service.Regist(account, "pw", "nick", "name", app.ID)).Message);

            service.AuthHeader = Header(app, "wrong key");
            Assert.Equal("身份验证失败！", Assert.Throws<SSOException>(() => service.Regist(account, "pw", "nick", "name", app.ID)).Message);

            service.AuthHeader = Header(app, app.Key);
            Int32 id = service.Regist(account, "pw", "nick", "name", app.ID);
            Assert.True(id > 0);
            // After a successful Regist, the header left on the service is expected to verify with
            // the app's key again.
            Assert.True(service.AuthHeader.VerifyData(app.Key));
            Assert.Equal(id, UserMember.FindByIDCardNumber(account).ID);

            service.AuthHeader = Header(app, app.Key);
            // Registering the same account again with another password is expected to return the
            // existing ID, not create a user.
            Assert.Equal(id, service.Regist(account, "other", "nick", "name", app.ID));
        }

        [Fact]
        public void LoginTakesThePasswordAfterAnyNumberOfClientHashRounds()
        {
            BizApp app = NewApp();
            String account = "u" + Guid.NewGuid().ToString("N");
            UserMember.Reg(account, "secret", "nick", app.ID);

            // The third argument is the number of hash rounds the client has already applied;
            // rounds 0, 1 and 2 with matching input all log in.
            Assert.NotNull(UserMember.Login(account, "secret", 0, app.ID));
            Assert.NotNull(UserMember.Login(account, DataHelper.Hash("secret"), 1, app.ID));
            Assert.NotNull(UserMember.Login(account, DataHelper.Hash(DataHelper.Hash("secret")), 2, app.ID));
            Assert.Null(UserMember.Login(account, "Secret", 0, app.ID));
            // Plain "secret" claimed as one round does not match, so the round count is not
            // ignored.
            Assert.Null(UserMember.Login(account, "secret", 1, app.ID));
            // Only the three successful logins are counted.
            Assert.Equal(3, UserMember.FindByAccount(account).Logins);
        }

        [Fact]
        public void UpdateFromTheClientsCopyKeepsThePasswordAndAccount()
        {
            BizApp app = NewApp();
            String account = "u" + Guid.NewGuid().ToString("N");
            UserMember user = UserMember.Reg(account, "secret", "nick", app.ID);

            // What FindUserDetail sends and UpdateUser gets back, as the client changed it.
            UserMember copy = UserMember.FindByID(user.ID);
            // CutNotSafe removes the fields not sent to clients, and the XML round trip mimics the
            // copy the client edits.
            copy.CutNotSafe();
            UserMember changed = UserMember.FromXml(copy.ToXml());
            changed.NickName = "new nick";
            changed.Account = "someone else";

            // The account change is expected to be ignored and the nickname applied, with a count
            // of 1 returned.
            Assert.Equal(1, UserMember.CompareAndUpdateUserInfo(UserMember.FindByID(user.ID), changed));
            UserMember stored = UserMember.FindByID(user.ID);
            Assert.Equal("new nick", stored.NickName);
            Assert.Equal(account, stored.Account);
            // Logging in with the original password proves the update did not overwrite it from
            // the cut copy.
            Assert.NotNull(UserMember.Login(account, "secret", 0, app.ID));
        }
    }
}
