// Stand-in for the bot's server: answers the app's version checks and serves its update files
// from one folder (with range requests), and hosts the SignalR chat hub that passes each
// message the bot sends on to the other clients (the operator).
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BotServer
{
    public class ChatHub : Hub
    {
        public Task SendStatus(string pstrRoutine, bool pbolSignalRConnected, bool pbolGPSConnected) => Pass(nameof(SendStatus), pstrRoutine, pbolSignalRConnected, pbolGPSConnected);
        public Task SendNotice(string pstrNotice) => Pass(nameof(SendNotice), pstrNotice);
        public Task SendWarning(string pstrWarning) => Pass(nameof(SendWarning), pstrWarning);
        public Task SendUpdateProgress(string pstrID, string pstrText, int pintPercent) => Pass(nameof(SendUpdateProgress), pstrID, pstrText, pintPercent);

        Task Pass(string pstrMethod, params object[] parrArgs)
        {
            Console.WriteLine("chat: " + pstrMethod + " " + string.Join(" | ", parrArgs));
            return Clients.Others.SendCoreAsync(pstrMethod, parrArgs);
        }
    }

    public static class Server
    {
        /// <summary>Starts serving pstrFolder at pstrURL (port 0 takes a free one).</summary>
        public static WebApplication Start(string pstrFolder, string pstrURL)
        {
            WebApplicationBuilder objBuilder = WebApplication.CreateBuilder();
            objBuilder.Logging.ClearProviders();
            objBuilder.Services.AddSignalR();
            WebApplication objApp = objBuilder.Build();
            objApp.Urls.Add(pstrURL);
            objApp.MapGet("/fileversionchecker.ashx", (string filename) =>
            {
                string strVersionFile = Find(pstrFolder, filename + ".version");
                return strVersionFile == null ? Results.NotFound() : Results.Text(File.ReadAllText(strVersionFile).Trim());
            });
            objApp.MapGet("/{name}", (string name) =>
            {
                string strFile = Find(pstrFolder, name);
                return strFile == null ? Results.NotFound() : Results.File(strFile, "application/octet-stream", enableRangeProcessing: true);
            });
            objApp.MapHub<ChatHub>("/chathub");
            objApp.StartAsync().Wait();
            return objApp;
        }

        static string Find(string pstrFolder, string pstrName) =>
            Directory.GetFiles(pstrFolder).FirstOrDefault(f => string.Equals(Path.GetFileName(f), pstrName, StringComparison.OrdinalIgnoreCase));
    }
}
