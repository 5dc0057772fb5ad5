// Stand-in for the maker's core library (outside code that may not be used), written from its
// callers in 002_NewLifeSSOClient and 003_NewLifeSSOServer: only the members they call.
using System;
using System.Web;

namespace NewLife.Web
{
    /// <summary>Web helpers.</summary>
    public static class WebHelper
    {
        /// <summary>The client's address for the current request; null outside a request.</summary>
        public static String UserHost
        {
            get { return HttpContext.Current == null ? null : HttpContext.Current.Request.UserHostAddress; }
        }
    }
}
