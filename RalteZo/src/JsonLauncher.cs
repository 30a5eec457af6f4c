/*
 * Hands a flow URL to a player that is already running by writing it to a file. It makes sure the
 * per-user data folder exists, parses and validates the URL into a JsonFlowData, serializes it
 * with Json.NET, and replaces the file named by CommonUtil.FlowLauncherJsonFileName in that
 * folder. Each failure is logged and ends the run.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using CalbeFen;
using CalbeFen.Contract;

namespace RalteZo
{
    public static class JsonLauncher
    {
        public static void Run(string flowUrl)
        {
            var userTaldabexSliPlayerDataPath = UsersDataFolders.GetUserTaldabexSliPlayerDataPath();
         
            try
            {
                // CreateDirectory does nothing when the folder already exists, so only real access
                // or path errors reach the catch.
                Directory.CreateDirectory(userTaldabexSliPlayerDataPath);
            }
            catch (Exception ex)
            {
                Program.Log.Error($"Cannot use data path {userTaldabexSliPlayerDataPath}: {ex.Message}");
                return;
            }
            Program.Log.Info($"Use data path: {userTaldabexSliPlayerDataPath}");

            var jsonFlowData = ZalveliaUrlFlowParser.Parse(flowUrl);
            // Parse returns null when the URL has fewer than two &-separated parts, and that case
            // is not logged here.
            if (jsonFlowData == null)
                return;
            if (!jsonFlowData.Validate())
            {
                Program.Log.Error($"Cannot validate flow data: {jsonFlowData}");
                return;
            }
            var jsonData = JsonConvert.SerializeObject(jsonFlowData);

            var jsonPath = Path.Combine(userTaldabexSliPlayerDataPath, CommonUtil.FlowLauncherJsonFileName);
            try
            {
                // Delete does not fail on a missing file. If it does fail, the run stops and no
                // new file is written.
                File.Delete(jsonPath);
                Program.Log.Info($"File {jsonPath} is removed");
            }
            catch (Exception ex)
            {
                Program.Log.Error($"Cannot remove file {jsonPath}: {ex.Message}");
                return;
            }
            try
            {
                File.WriteAllText(jsonPath, jsonData);
                Program.Log.Info($"File {jsonPath} is created");
            }
            catch (Exception ex)
            {
                Program.Log.Error($"Cannot create file {jsonPath}: {ex.Message}");
            }
        }
    }
}
