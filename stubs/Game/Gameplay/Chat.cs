// Plain stand-in for the game's text chat (Gameplay.Chat) and item factory (Gameplay.Factory),
// written from the plug-in's calls; not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Objects;
using Photon.Pun;
using ResourceAssets;
using ToolClasses;
using UnityEngine;
using UnityEngine.UIElements;

namespace Gameplay.Chat
{
    // One line of the chat log.
    public class LogEntry
    {
        public LogEntry(string sender, string message)
        {
            Sender = sender;
            Message = message;
        }

        public string Sender { get; }
        public string Message { get; }

        public override string ToString() => Sender + ": " + Message;
    }

    // The text chat: its log, its panel and whether the player is typing.
    public class TextChat : Singleton<TextChat>
    {
        private VisualElement _chatUI;

        public List<LogEntry> Log { get; } = new List<LogEntry>();

        public bool TextingEnabled { get; set; }

        public event Action<LogEntry> LogAdded;

        private void Awake()
        {
            Instance = this;
            _chatUI = new VisualElement { name = "chat" };
        }

        public void AddLog(LogEntry entry)
        {
            if (entry == null)
            {
                return;
            }
            Log.Add(entry);
            LogAdded?.Invoke(entry);
        }

        // A message from a player, named by their voice/chat cloud id.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void IncomingMessage(string cloudID, string message)
        {
            AddLog(new LogEntry(cloudID, message));
        }
    }
}

namespace Gameplay.Factory
{
    // A fabricator's printing and recycling, paid from the crew's alloys.
    public class CarryableFactoryLogic : MonoBehaviourPun
    {
        public float PrintSeconds = 3f;
        public float RecycleSeconds = 2f;

        private bool busy;
        private int printCost;

        public CarryableRef Printing { get; private set; }

        public bool IsBusy => busy;

        public event Action<CarryableRef> Printed;

        public event Action<int> Recycled;

        // Starts printing when nothing else is under way and the crew can afford it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Print(CarryableRef item, int cost)
        {
            GameSessionSuppliesManager supplies = GameSessionSuppliesManager.Instance;
            if (busy || item == null || supplies == null || supplies.AlloyAmount < cost)
            {
                return false;
            }
            busy = true;
            Printing = item;
            printCost = cost;
            StartCoroutine(DoPrintProcess(item, cost));
            return true;
        }

        // Waits out the print, checks the alloys again, pays and hands the item out.
        private IEnumerator DoPrintProcess(CarryableRef item, int cost)
        {
            Action finish = () =>
            {
                busy = false;
                Printing = null;
            };
            Action pay = () => GameSessionSuppliesManager.Instance.ModifyAlloyCount(-printCost, ResourceChangeAlloy.Fabrication, Printing.AssetGuid);
            yield return new WaitForSeconds(PrintSeconds);
            GameSessionSuppliesManager supplies = GameSessionSuppliesManager.Instance;
            if (supplies == null || supplies.AlloyAmount < cost)
            {
                finish();
                yield break;
            }
            pay();
            finish();
            Printed?.Invoke(item);
        }

        // Takes an item apart for alloys.
        public bool Recycle(CarryableObject item, int value)
        {
            if (busy || item == null)
            {
                return false;
            }
            busy = true;
            StartCoroutine(DoRecycleProcess(item, value));
            return true;
        }

        private IEnumerator DoRecycleProcess(CarryableObject item, int value)
        {
            yield return new WaitForSeconds(RecycleSeconds);
            GameSessionSuppliesManager supplies = GameSessionSuppliesManager.Instance;
            if (supplies != null)
            {
                supplies.ModifyAlloyCount(value, ResourceChangeAlloy.Fabrication, item != null ? item.assetGuid : GUIDUnion.Empty());
            }
            if (item != null)
            {
                item.Kill();
            }
            busy = false;
            Recycled?.Invoke(value);
        }
    }
}
