/*
 * The character-level XP system the plugin works with: its level and XP, and the resets that
 * Rebirth, Respec, Buy back and the graves need. EpicMmoBridge is the one implementation.
 */
namespace Rebirth.Integration
{
    public interface IXpSystem
    {
        /// <summary>False when the XP mod is not loaded; every other member then does nothing.</summary>
        bool Available { get; }
        /// <summary>True when the XP mod offers the level and point resets.</summary>
        bool CanReset { get; }
        int Level { get; }
        /// <summary>XP gathered toward the next level, and what that level needs.</summary>
        long Exp { get; }
        long NeedExp { get; }
        void AddExp(long xp);
        /// <summary>Takes this share of the XP gathered toward the next level and returns what it took.</summary>
        long LoseExp(double share);
        void ResetToLevelOne();
        void ResetPoints();
    }
}
