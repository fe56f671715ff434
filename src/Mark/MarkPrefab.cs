/*
 * Prepares what the graves need at load. The grave parts ask for nothing to be made ahead: the
 * grave is the game's own prefab, its RPCs register at Game.Start and its flame template is looked
 * up on first need, once the game's prefabs exist. Init stays as the one place for that step.
 */
namespace Rebirth.Mark
{
    public static class MarkPrefab
    {
        public static void Init() { }
    }
}
