// Stand-in for ElbeVio's Discord Rich Presence link. Discord is an outside program, and no Discord
// application id exists for ElbeVio, so nothing is sent to Discord: ShowConnected only tells the
// user that the game session is now counted and whether a Discord client is running beside it.
using System.Diagnostics;

namespace GarsaTor
{
    public static class PulseDiscord
    {
        public static void ShowConnected()
        {
            var running = Process.GetProcessesByName("Discord"); bool discord = running.Length > 0; foreach (var p in running) p.Dispose();
            NotificationCenter.Show("Игровой сеанс подключён", discord ? "Время игры учитывается на этом компьютере. Discord запущен; ElbeVio не меняет в нём статус." : "Время игры учитывается на этом компьютере.");
        }
    }
}
