/*
 * With DebugIncomeLog on, logs every 10 minutes how many Echoes were earned per real hour, for
 * balancing. Wallet.Earn reports each credit here.
 */
using UnityEngine;

namespace Rebirth.Income
{
    public class IncomeLog : MonoBehaviour
    {
        private const float Window = 600f;
        private static double _earned;
        private float _since = -1f;

        public static void Add(double amount) => _earned += amount;

        private void Update()
        {
            if (!RebirthConfig.DebugIncomeLog.Value) { _since = -1f; return; }
            if (_since < 0) { _since = Time.realtimeSinceStartup; _earned = 0; return; }
            float elapsed = Time.realtimeSinceStartup - _since;
            if (elapsed < Window) return;
            Plugin.Log.LogInfo($"Income: {_earned / elapsed * 3600:N0} Echoes per real hour ({_earned:N0} in {elapsed / 60:0} min)");
            _since = Time.realtimeSinceStartup;
            _earned = 0;
        }
    }
}
