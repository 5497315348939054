// Stand-in for Microsoft.SharePoint.dll (SharePoint Server object model): the request context, elevation, and the
// page utilities (redirects, error pages, form digests, encoding).
using System;
using System.Linq;
using System.Web;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint
{
    /// <summary>The SharePoint context of the current HTTP request: its web is the one the host stores in
    /// HttpContext.Items["HttpHandlerSPWeb"], else the one the request URL is in; its list and item are
    /// those the request's List and ID parameters name. Null outside a request.</summary>
    public class SPContext
    {
        private readonly HttpRequest request;

        private SPContext(SPWeb web, HttpRequest request)
        {
            Web = web;
            this.request = request;
        }

        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null)
                    return null;
                var web = http.Items["HttpHandlerSPWeb"] as SPWeb;
                if (web == null)
                {
                    SPSite site = SPSite.Find(http.Request.Url.AbsoluteUri);
                    if (site == null)
                        return null;
                    web = new SPSite(http.Request.Url.AbsoluteUri).OpenWeb();
                }
                return new SPContext(web, http.Request);
            }
        }

        public SPWeb Web { get; private set; }

        public SPSite Site { get { return Web.Site; } }

        public Guid ListId
        {
            get
            {
                Guid id;
                return Guid.TryParse(request.QueryString["List"], out id) ? id : Guid.Empty;
            }
        }

        /// <summary>The list the request names, or null.</summary>
        public SPList List
        {
            get { return Web.Lists.FirstOrDefault(l => l.ID == ListId); }
        }

        /// <summary>The item of the list that the request's ID names, or null.</summary>
        public SPListItem ListItem
        {
            get
            {
                int id;
                return List != null && int.TryParse(request.QueryString["ID"], out id) ? List.GetItemById(id) : null;
            }
        }
    }

    /// <summary>The stand-in runs all code with the one identity of the process, so elevated code runs as it is.</summary>
    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    [Flags]
    public enum SPRedirectFlags
    {
        Default = 0,
        CheckUrl = 1,
        Trusted = 2,
        RelativeToLayoutsPage = 4,
        UseSource = 8
    }

    public static class SPEncode
    {
        public static string HtmlEncode(string keyword)
        {
            return HttpUtility.HtmlEncode(keyword);
        }
    }

    public static class SPUtility
    {
        /// <summary>Redirects the response: to the request's Source parameter with UseSource, else to the URL, a relative
        /// one taken under the current web's _layouts/15 folder, with the query string added.</summary>
        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context, string queryString)
        {
            string source = context.Request.QueryString["Source"];
            if ((flags & SPRedirectFlags.UseSource) != 0 && !string.IsNullOrEmpty(source))
                url = source;
            else
            {
                if (!url.StartsWith("/") && !Uri.IsWellFormedUriString(url, UriKind.Absolute))
                {
                    SPContext sp = SPContext.Current;
                    url = (sp != null ? sp.Web.ServerRelativeUrl.TrimEnd('/') : "") + "/_layouts/15/" + url;
                }
                if (!string.IsNullOrEmpty(queryString))
                    url += (url.Contains("?") ? "&" : "?") + queryString.TrimStart('?');
            }
            context.Response.StatusCode = 302;
            context.Response.RedirectLocation = url;
            return true;
        }

        /// <summary>A path below the hive's folder; the stand-in has one hive, of SharePoint 2013 (15).</summary>
        public static string GetVersionedGenericSetupPath(string path, int desiredVersion)
        {
            return System.IO.Path.Combine(SPHive.Root, path.Replace('\\', System.IO.Path.DirectorySeparatorChar));
        }

        /// <summary>Ends the request's processing with the error page's message: the stand-in throws it as an SPException.</summary>
        public static void TransferToErrorPage(string message)
        {
            throw new SPException(message);
        }

        /// <summary>A posted request must carry the page's form digest (the __REQUESTDIGEST field or the
        /// X-RequestDigest header); code outside a request passes.</summary>
        public static bool ValidateFormDigest()
        {
            HttpContext http = HttpContext.Current;
            if (http == null || http.Request.HttpMethod != "POST")
                return true;
            if (string.IsNullOrEmpty(http.Request.Form["__REQUESTDIGEST"]) && string.IsNullOrEmpty(http.Request.Headers["X-RequestDigest"]))
                throw new SPException("The security validation for this page is invalid.");
            return true;
        }
    }
}
