/*
 * Bridge to the EpicMMO mod. The plugin runs without it, so the mod is found at run time among
 * the loaded assemblies rather than referenced: its LevelSystem singleton and the methods the
 * bridge calls. Without it Available is false and every call does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Rebirth.Integration
{
    public class EpicMmoBridge : IXpSystem
    {
        private const string TypeName = "EpicMMOSystem.LevelSystem";
        private readonly Func<object> _instance;
        private readonly Type _type;
        private readonly Dictionary<string, MethodInfo> _methods = new Dictionary<string, MethodInfo>();

        private EpicMmoBridge(Type type)
        {
            _type = type;
            var prop = type?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
            _instance = () => prop?.GetValue(null);
        }

        /// <summary>A bridge to the loaded mod, or an unavailable one.</summary>
        public static IXpSystem Create()
        {
            var type = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType(TypeName, false)).FirstOrDefault(t => t != null);
            Plugin.Log?.LogInfo(type != null ? "EpicMMO found: Rebirth and Respec are on." : "EpicMMO not found: Rebirth and Respec are off.");
            return new EpicMmoBridge(type);
        }

        /// <summary>The mod's method by name, looked up once: the HUD reads the XP every frame.</summary>
        private MethodInfo Method(string name) =>
            _methods.TryGetValue(name, out var m) ? m
                : _methods[name] = _type?.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>Calls the mod's method; parameters past args take their defaults.</summary>
        private object Call(string method, params object[] args)
        {
            var target = _instance();
            var m = Method(method);
            return target == null || m == null ? null
                : m.Invoke(target, m.GetParameters().Select((p, i) => i < args.Length ? args[i] : p.DefaultValue).ToArray());
        }

        public bool Available => _instance() != null;
        public bool CanReset => Method("terminalSetLevel") != null && Method("ResetAllParameter") != null;
        public int Level => Call("getLevel") as int? ?? 0;
        public long Exp => Call("getCurrentExp") as long? ?? 0;
        public long NeedExp => Call("getNeedExp") as long? ?? 0;
        /// <summary>The mod takes an int; a release whose AddExp also takes noxpMulti is told to add the XP as it is.</summary>
        public void AddExp(long xp) { if (xp > 0) Call("AddExp", (int)Math.Min(int.MaxValue, xp), true); }

        /// <summary>The mod has no public way to take XP, so the share goes through its setCurrentExp.</summary>
        public long LoseExp(double share)
        {
            long exp = Exp, lost = (long)Math.Floor(exp * Math.Max(0, Math.Min(1, share)));
            if (lost <= 0 || Method("setCurrentExp") == null) return 0;
            Call("setCurrentExp", exp - lost);
            return lost;
        }

        public void ResetToLevelOne() => Call("terminalSetLevel", 1);
        public void ResetPoints() => Call("ResetAllParameter");
    }
}
