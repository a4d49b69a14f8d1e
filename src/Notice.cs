/*
 * Shows mod notices in the game chat under the name "Fleet" and hands them to Spectator.ShowNotice
 * when the chat can't take them; they also always go to the log and to PvpTeamScreen.Flash.
 * ShowAll also sends the notice to the other players, who show it only if the master client sent
 * it.
 */
using System;

namespace VoidCrewFleet
{
    internal static class Notice
    {
        const string Sender = "Fleet";

        public static void Show(string message)
        {
            Log.Info(message);
            bool delivered = false;
            try
            {
                if (Gameplay.Chat.TextChat.Instance != null)
                {
                    Gameplay.Chat.TextChat.Instance.AddLog(new Gameplay.Chat.LogEntry(Sender, message));
                    delivered = true;
                }
            }
            catch (Exception e)
            {
                Log.Verbose("Could not show a notice in the chat: " + e.Message);
            }

            // Reached when there is no chat instance or AddLog threw.
            if (!delivered) Spectator.ShowNotice(message);

            PvpTeamScreen.Flash(message);
        }

        public static void ShowAll(string message)
        {
            Show(message);
            Net.ToOthers(Msg.Notice, message);
        }

        public static void Listen()
        {
            Net.On(Msg.Notice, delegate(int sender, object[] data)
            {
                if (!Net.FromHost(sender)) return;
                string message = Net.Get<string>(data, 0, null);
                // Empty or non-string messages are dropped.
                if (!string.IsNullOrEmpty(message)) Show(message);
            });
        }
    }
}
