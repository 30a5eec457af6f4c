/*
 * Records whether the player was last started or stopped by writing JSON such as
 * {"PlayerState":"start"} to GalleTraState.json, replacing any earlier content. The target folder
 * depends on the SLI setting, and nothing is written when that folder path is null or empty.
 */
using Newtonsoft.Json;
using System.IO;
using CalbeFen;

namespace GalleTra
{
    public static class PlayerStateHelper
    {
        /// <summary>
        /// File name only; it is joined to the chosen folder on each write.
        /// </summary>
        private static readonly string GalleTraStateFile = "GalleTraState.json";

        public static void UpdateStartState()
        {
            UpdateState("start");
        }

        public static void UpdateStopState()
        {
            UpdateState("stop");
        }

        private static void UpdateState(string state)
        {
            var playerStateModel = new PlayerStateModel() { PlayerState = state };
            var playerStateJson = JsonConvert.SerializeObject(playerStateModel);
            string path = StartupConfiguration.Instance.IsSliEnabled ? UsersDataFolders.GetUserTaldabexSliPlayerDataPath() : HelperMethods.GetPlayerPath();
            if (!string.IsNullOrEmpty(path))
            {
                File.WriteAllText(Path.Combine(path, GalleTraStateFile), playerStateJson);
            }
        }
    }

    class PlayerStateModel
    {
        public string PlayerState { get; set; }
    }
}
