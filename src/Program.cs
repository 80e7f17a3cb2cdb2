/*
 * Starts the web server. It loads the CommServe data from the path in the CommServeData setting,
 * or from commserve.json under the app directory. It then registers per-request services and
 * serves controllers with XML and JSON formatting.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;
using CommServeHost;
using GALLANIX.WebServer.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace GALLANIX.WebServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            CommServe.Current = CommServe.Load(builder.Configuration["CommServeData"] ?? Path.Combine(AppContext.BaseDirectory, "stubs", "commserve.json"));

            builder.Services.AddHttpContextAccessor();
            builder.Services.AddScoped<WebSessionInfo>();
            builder.Services.AddScoped<ICVReportsCVCloudDbContext, CVCloudDBContext>();
            builder.Services.AddScoped<ICommServeRESTApiDBContext, CommServeRESTApiDBContext>();
            builder.Services.AddControllers()
                .AddXmlSerializerFormatters()
                .AddJsonOptions(options => options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter()));

            var app = builder.Build();
            // This must run after Build and before any request arrives, because
            // WebSessionInfo.Current reads this static accessor.
            WebSessionInfo.HttpContextAccessor = app.Services.GetRequiredService<IHttpContextAccessor>();
            app.MapControllers();
            app.Run();
        }
    }
}
