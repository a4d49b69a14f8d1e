/*
 * Shows short notices to the player in three places: the log, the text chat under the sender name
 * Fleet, and PvpTeamScreen.Flash. It also relays host notices to the other players, whose Listen
 * handler shows only messages that come from the current host and are not empty.
 */
using CG.Ship.Hull;
using Cinemachine;
using Gameplay.Chat;
using HarmonyLib;
using MissionObjective;
using Opsive.UltimateCharacterController.Inventory;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace VoidCrewFleet
{
    internal static class Notice
    {
        private const string Sender = "Fleet";

        public static void Show(string message)
        {
            Log.Info(message);
            try
            {
                if (TextChat.Instance != null)
                {
                    TextChat.Instance.AddLog(new LogEntry(Sender, message));
                }
            }
            catch (System.Exception e)
            {
                // A chat failure produces only a verbose line, so the notice still reaches the log
                // and the flash.
                Log.Verbose("Could not show a notice in the chat: " + e.Message);
            }

            PvpTeamScreen.Flash(message);
        }

        public static void ShowAll(string message)
        {
            Show(message);
            Net.ToOthers(Msg.Notice, message);
        }

        public static void Listen()
        {
            Net.On(Msg.Notice, delegate (int sender, object[] data)
            {
                if (!Net.FromHost(sender))
                {
                    return;
                }

                string message = Net.Get<string>(data, 0, null);
                if (!string.IsNullOrEmpty(message))
                {
                    Show(message);
                }
            });
        }
    }
}
