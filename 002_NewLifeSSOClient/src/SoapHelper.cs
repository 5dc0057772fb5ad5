/*
 * Rebuilds the exception reported by the server from a SoapException's message. It takes the text
 * after the first "--->", cuts it at the first newline and reads it as "TypeName: message". For
 * example, "... ---> System.ArgumentException: bad id" followed by a stack trace gives an
 * ArgumentException with the message "bad id".
 */
using System;
using System.Web.Services.Protocols;

namespace NewLife.SSOClient
{
    class SoapHelper
    {
        public static Exception CreateRawException(SoapException ex)
        {
            if (ex == null) return null;
            String str = ex.Message;
            // Null means nothing could be parsed; RemoteInvoke then rethrows the original
            // SoapException.
            if (String.IsNullOrEmpty(str) || !str.Contains("--->")) return null;
            str = str.Substring(str.IndexOf("--->") + "--->".Length);
            if (String.IsNullOrEmpty(str)) return null;
            str = str.Trim();

            String ln = "\n";
            if (str.Contains(ln)) str = str.Substring(0, str.IndexOf(ln));

            Exception exResult = new Exception(str);
            if (str.Contains(":"))
            {
                String typeName = str.Substring(0, str.IndexOf(":"));
                str = str.Substring(str.IndexOf(":") + 1).Trim();
                exResult = new Exception(str);
                try
                {
                    // Type.GetType without an assembly name only finds types in the calling
                    // assembly or mscorlib. A name it cannot find, or a type without a string
                    // constructor, leaves the plain Exception built above, because the catch
                    // swallows the failure.
                    Type type = Type.GetType(typeName);
                    if (type != null && typeof(Exception).IsAssignableFrom(type))
                    {
                        Object obj = Activator.CreateInstance(type, new Object[] { str });
                        if (obj != null && obj is Exception) exResult = obj as Exception;
                    }
                }
                catch { }
            }

            return exResult;
        }
    }
}
