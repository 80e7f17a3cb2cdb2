/*
 * WebSessionInfo is built once per request by the service container from the current HttpContext.
 * It finds the user whose authToken equals the Authtoken header and takes the locale from
 * Accept-Language. Code with no injected instance reaches it through Current, which needs the
 * static HttpContextAccessor set in Program.Main.
 */
using System;
using System.Globalization;
using System.Linq;
using CommServeHost;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace GALLANIX.WebServer
{
    // The session of one request: the user that the sign-in stand-in knows by the Authtoken header, and the locale.
    public class WebSessionInfo
    {
        /// <summary>
        /// Set once in Program.Main after the app is built; Current throws if it is read before
        /// then.
        /// </summary>
        public static IHttpContextAccessor HttpContextAccessor;

        private readonly HttpContext context;
        private readonly string userName;

        public WebSessionInfo(IHttpContextAccessor accessor)
        {
            context = accessor.HttpContext;
            // A token no user holds leaves UserId at 0 and userName null.
            var user = CommServe.Current.users.Find(u => u.authToken == GetQSDKToken());
            UserId = user?.userId ?? 0;
            userName = user?.userName;
            // Takes the first Accept-Language entry as written, not the one with the highest
            // quality. For example, "fr-FR,en;q=0.9" gives fr-FR with LCID 1036, and a missing
            // header gives en-US.
            LocaleString = context.Request.GetTypedHeaders().AcceptLanguage.FirstOrDefault()?.Value.Value ?? "en-US";
            LocaleId = CultureInfo.GetCultureInfo(LocaleString).LCID;
        }

        // The session of the request that the calling handler serves.
        public static WebSessionInfo Current => HttpContextAccessor.HttpContext.RequestServices.GetRequiredService<WebSessionInfo>();

        public int UserId { get; }

        public int LocaleId { get; }

        public string LocaleString { get; }

        public void GetLoggedInUserInfo(ref Guid ssoToken, ref int userId, ref string userName)
        {
            userId = UserId;
            userName = this.userName;
        }

        public string GetWebRequestHeaderValue(string name)
        {
            // Null when the header is absent. Repeated header values are joined with commas by
            // StringValues.ToString.
            return context.Request.Headers.TryGetValue(name, out var value) ? value.ToString() : null;
        }

        public string GetQSDKToken()
        {
            return GetWebRequestHeaderValue("Authtoken");
        }
    }
}
