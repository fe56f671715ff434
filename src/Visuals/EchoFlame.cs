/*
 * Gives every tomb a flame that burns while the tomb holds stored echoes. EchoFlame finds the blue
 * ground torch's flame object once per session and clones it under a parent. A Harmony postfix on
 * TombStone.Awake adds GraveFlame to each tomb. GraveFlame reads the tomb's "rebirth_echoes" value
 * from its ZDO on a half-second timer, creates the flame the first time the value is positive and
 * then toggles it as the value changes.
 */
using UnityEngine;

namespace Rebirth.Visuals
{
    /// <summary>
    /// Grave flame: a clone of the blue ground torch's enabled-flame child, looked up once.
    /// </summary>
    public static class EchoFlame
    {
        /// <summary>
        /// Cached flame template; null when the prefab or its Fireplace is missing.
        /// </summary>
        private static GameObject _source;
        /// <summary>
        /// Set after the first lookup so a failed lookup is not retried and logs only once.
        /// </summary>
        private static bool _looked;

        private static GameObject Source
        {
            get
            {
                // The result is cached, so a lookup made before the prefab exists leaves the flame
                // unavailable for the whole session.
                if (_looked) return _source;
                _looked = true;
                var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab("piece_groundtorch_blue");
                // The Fireplace's enabled-state object is the visible flame, which is why it is
                // used as the template.
                _source = prefab != null ? prefab.GetComponent<Fireplace>()?.m_enabledObject : null;
                if (_source == null) Plugin.Log.LogInfo("Echo flame unavailable: blue torch not found.");
                return _source;
            }
        }

        /// <summary>Clones the flame under the parent, or returns null if the source prefab is
        /// unavailable.</summary>
        public static GameObject Attach(Transform parent, Vector3 localPos, float scale)
        {
            if (Source == null) return null;
            // Passing false keeps the clone's transform local to the parent, so localPos is
            // relative to the tomb.
            var go = Object.Instantiate(Source, parent, false);
            go.name = "EchoFlame";
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one * scale;
            // The clone copies the template's active state, which may be off in the prefab, so it
            // is switched on explicitly.
            go.SetActive(true);
            return go;
        }
    }

    /// <summary>
    /// Added to every tomb as it wakes; keeps a flame lit while the tomb's stored echoes are above
    /// zero. Checks twice a second rather than every frame.
    /// </summary>
    public class GraveFlame : MonoBehaviour
    {
        private ZNetView _nview;
        private GameObject _flame;
        /// <summary>
        /// Time of the next check, in Time.time seconds.
        /// </summary>
        private float _next;

        /// <summary>
        /// Runs after every tomb's Awake, so each one, loaded or newly placed, gets a flame
        /// controller.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(TombStone), "Awake")]
        private static class AddToGraves
        {
            private static void Postfix(TombStone __instance)
                => __instance.gameObject.AddComponent<GraveFlame>();
        }

        /// <summary>
        /// Cached once; without a ZNetView the flame is never lit.
        /// </summary>
        private void Awake() => _nview = GetComponent<ZNetView>();

        private void Update()
        {
            // The ZDO is read at most twice a second to keep per-frame cost low.
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            // Lit while the tomb still holds echoes; out once they are gone.
            bool lit = _nview != null && _nview.IsValid() && _nview.GetZDO().GetLong(Tombstones.TombstonePatches.EchoesKey, 0L) > 0;
            // Created on first need; if Attach returns null, later ticks try again cheaply because
            // Source is cached.
            if (lit && _flame == null) _flame = EchoFlame.Attach(transform, new Vector3(0f, 1.1f, 0f), 0.8f);
            // Toggles the existing flame only when its state differs, instead of destroying and
            // recreating it.
            if (_flame != null && _flame.activeSelf != lit) _flame.SetActive(lit);
        }
    }
}
