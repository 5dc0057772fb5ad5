/*
 * Loads the SSO settings from SSO.config in the application's base directory the first time they
 * are read and keeps them in a static field, so later edits to the file are not reread. The new
 * Current hides the base class's Current.
 */
using System;
using System.IO;
using NewLife.Configuration;
using NewLife.Log;
using NewLife.SSO;
using NewLife.Xml;

namespace NewLife.SSOClient
{
    public class SSOClientConfig : SSOConfig
    {
        private const String fileName = "SSO.config";

        private static SSOConfig _Current;
        public static new SSOConfig Current
        {
            get
            {
                if (_Current != null) return _Current;

                String file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                // Without the file, a template with space-only Server and PrivateKey is saved and
                // the getter throws, so every read fails until the file exists.
                if (!File.Exists(file))
                {
                    SSOConfig config = new SSOConfig();
                    config.Server = " ";
                    config.PrivateKey = " ";
                    config.Save(file);

                    throw new InvalidOperationException("找不到单点登录配置文件！");
                }

                _Current = LoadFile(file);

                return _Current;
            }
        }
    }
}
