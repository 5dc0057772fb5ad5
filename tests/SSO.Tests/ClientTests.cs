/*
 * Tests two client helpers: loading the client configuration when no SSO.config exists, and
 * rebuilding a server exception from a SOAP fault message.
 */
using System;
using System.IO;
using System.Web.Services.Protocols;
using System.Xml;
using NewLife.SSOClient;
using Xunit;

namespace SSO.Tests
{
    public class ClientTests
    {
        [Fact]
        public void MissingConfigWritesTemplateAndThrows()
        {
            // SSOClientConfig reads AppDomain.BaseDirectory and caches, so the check runs in a new
            // AppDomain based in an empty folder holding copies of the assemblies it needs.
            String dir = Path.Combine(Path.GetTempPath(), "sso-config-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // CodeBase gives the folder the test assembly was loaded from, which holds the DLLs to
            // copy.
            String bin = Path.GetDirectoryName(new Uri(typeof(ClientTests).Assembly.CodeBase).LocalPath);
            foreach (String name in new[] { "SSO.Tests.dll", "NewLife.SSOClient.dll", "NewLife.SSO.dll", "NewLife.Core.dll" })
                File.Copy(Path.Combine(bin, name), Path.Combine(dir, name));

            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = dir;
            // The new domain's base directory is the empty temp folder, so the configuration
            // lookup there sees no SSO.config.
            AppDomain domain = AppDomain.CreateDomain("sso-config", null, setup);
            try
            {
                // DoCallBack needs a static method with no captured state, which is why ReadConfig
                // is a separate method.
                Assert.Throws<InvalidOperationException>(() => domain.DoCallBack(ReadConfig));
            }
            finally
            {
                // Unloading in finally keeps the domain from staying loaded when the assertion
                // fails.
                AppDomain.Unload(domain);
            }

            XmlDocument doc = new XmlDocument();
            // Besides throwing, the failed load is expected to leave a template SSO.config whose
            // root is SSOConfig and whose AppID is 0.
            doc.Load(Path.Combine(dir, "SSO.config"));
            Assert.Equal("SSOConfig", doc.DocumentElement.Name);
            Assert.Equal("0", doc.DocumentElement["AppID"].InnerText);
            Directory.Delete(dir, true);
        }

        static void ReadConfig()
        {
            // Only reading Current matters; the value itself is not used.
            Object config = SSOClientConfig.Current;
        }

        [Fact]
        public void CreateRawExceptionRebuildsServerException()
        {
            // SoapHelper.CreateRawException is found by name in the assembly of UserMember and
            // called as a static method with a SoapException built from the message.
            Func<String, Exception> create = msg => (Exception)typeof(UserMember).Assembly.GetType("NewLife.SSOClient.SoapHelper")
                .GetMethod("CreateRawException").Invoke(null, new Object[] { new SoapException(msg, XmlQualifiedName.Empty) });

            // Only the text after "--->", past the type name and its colon and before the line
            // break, is expected as the new message.
            Exception ex = create("System.Web.Services.Protocols.SoapException: Server was unable to process request. ---> NewLife.SSO.SSOException: 没有验证头！\n   at NewLife.SSOServer.SSOService.CheckAuth()");
            Assert.Equal("没有验证头！", ex.Message);

            ex = create("Server was unable to process request. ---> System.ArgumentException: bad value\n   at X");
            // When the named type is a framework exception, an instance of that exact type is
            // expected.
            Assert.IsType<ArgumentException>(ex);
            Assert.Equal("bad value", ex.Message);

            // A message without "--->" gives null.
            Assert.Null(create("no arrow here"));
        }
    }
}
