/*
 * Stand-in for Jotunn, which can't be had here: the managers the plugin calls (console commands,
 * custom RPCs, GUI building, prefabs, config sync), ConsoleCommand, CustomRPC and the
 * network-compatibility attribute.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Tags a config entry for the configuration manager; IsAdminOnly entries are synced from the server.</summary>
public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are ignored in this stub; Jotunn keeps them and compares mod versions
        /// with them when a client connects.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { }
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }

    /// <summary>One RPC name; a package sent to the server's peer runs the server handler, any other the client handler.</summary>
    public class CustomRPC
    {
        public string Name { get; }
        private readonly Func<long, ZPackage, IEnumerator> _server, _client;

        internal CustomRPC(string name, Func<long, ZPackage, IEnumerator> server, Func<long, ZPackage, IEnumerator> client)
        {
            Name = name; _server = server; _client = client;
        }

        public void SendPackage(long target, ZPackage package)
        {
            var copy = new ZPackage(package.GetArray());
            long sender = ZRoutedRpc.instance.CurrentPeerID;
            ZRoutedRpc.instance.Deliver(target, () =>
            {
                var run = target == ZRoutedRpc.instance.GetServerPeerID() ? _server : _client;
                var body = run(sender, copy);
                // The handler's enumerator runs to its end at once inside SendPackage, so whatever
                // it yields takes no time, unlike Jotunn, which runs the handler as a coroutine
                // over frames.
                while (body != null && body.MoveNext()) { }
            });
        }
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();
        public List<ConsoleCommand> CustomCommands { get; } = new List<ConsoleCommand>();
        public void AddConsoleCommand(ConsoleCommand cmd) => CustomCommands.Add(cmd);
    }

    public class NetworkManager
    {
        public static NetworkManager Instance { get; } = new NetworkManager();

        public CustomRPC AddRPC(string name, Func<long, ZPackage, IEnumerator> serverReceive, Func<long, ZPackage, IEnumerator> clientReceive) =>
            new CustomRPC(name, serverReceive, clientReceive);
    }

    public static class SynchronizationManager
    {
        public static event EventHandler<EventArgs> OnConfigurationSynchronized;

        /// <summary>What Jotunn does once a client has the server's admin-only entries.</summary>
        public static void Synchronized() => OnConfigurationSynchronized?.Invoke(null, EventArgs.Empty);
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public GameObject GetPrefab(string name) => ZNetScene.instance?.GetPrefab(name) ?? ObjectDB.instance?.GetItemPrefab(name);
    }

    /// <summary>Builds UI GameObjects; the front root and the fonts exist once a scene with the game's GUI has loaded.</summary>
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        public static GameObject CustomGUIFront { get; private set; }
        public static event Action OnCustomGUIAvailable;
        public Font AveriaSerifBold { get; private set; }

        /// <summary>What Jotunn does when a scene with the game's GUI has loaded: a new front root, the fonts, then OnCustomGUIAvailable.</summary>
        public static void SceneLoaded()
        {
            if (CustomGUIFront != null) UnityEngine.Object.Destroy(CustomGUIFront);
            CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
            Instance.AveriaSerifBold = new Font { name = "AveriaSerifLibre-Bold" };
            OnCustomGUIAvailable?.Invoke();
        }

        private static GameObject Ui(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax; rt.anchoredPosition = position; rt.sizeDelta = new Vector2(width, height);
            rt.SetParent(parent);
            return go;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font,
            int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = Ui("Text", parent, anchorMin, anchorMax, position, width, height);
            var t = go.AddComponent<Text>();
            // Only the text and color are set here; the font, size, outline and content size
            // fitter arguments are ignored, while Jotunn applies them.
            t.text = text; t.color = color;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = Ui("Button", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Image>();
            go.AddComponent<Button>();
            CreateText(text, go.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, AveriaSerifBold, 16, Color.white, false, Color.black, width, height, false);
            return go;
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
        {
            var go = Ui("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
            // The draggable flag is ignored and the image gets no wood sprite, unlike Jotunn's
            // panel.
            go.AddComponent<Image>();
            return go;
        }
    }
}
