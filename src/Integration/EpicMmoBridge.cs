/*
 * Bridge to the EpicMMO mod. The plugin runs without it, so the mod is found at run time among
 * the loaded assemblies rather than referenced: its LevelSystem singleton and the methods the
 * bridge calls. Without it Available is false and every call does nothing.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Rebirth.Integration
{
    public class EpicMmoBridge : IXpSystem
    {
        private const string TypeName = "EpicMMOSystem.LevelSystem";
        private readonly Func<object> _instance;
        private readonly Type _type;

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

        private object Call(string method, params object[] args)
        {
            var target = _instance();
            return target == null ? null : _type.GetMethod(method)?.Invoke(target, args);
        }

        public bool Available => _instance() != null;
        public bool CanReset => _type?.GetMethod("ResetLevel") != null && _type.GetMethod("ResetPoints") != null;
        public int Level => Call("GetLevel") as int? ?? 0;
        public long Exp => Call("GetExp") as long? ?? 0;
        public long NeedExp => Call("GetNeedExp") as long? ?? 0;
        public void AddExp(long xp) { if (xp > 0) Call("AddExp", xp); }
        public long LoseExp(double share) => Call("RemoveExp", (long)Math.Floor(Exp * Math.Max(0, Math.Min(1, share)))) as long? ?? 0;
        public void ResetToLevelOne() => Call("ResetLevel");
        public void ResetPoints() => Call("ResetPoints");
    }
}
