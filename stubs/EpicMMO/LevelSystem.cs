/*
 * Stand-in for the EpicMMO mod, which can't be had here; written from the calls the plugin's
 * bridge makes. A level and XP that AddExp raises through the levels, each level needing more;
 * points that each level grants and that the character spends; a reset to level 1 and a refund of
 * the points spent.
 */
using System;

namespace EpicMMOSystem
{
    public class LevelSystem
    {
        public const int PointsPerLevel = 5;
        public static LevelSystem Instance { get; } = new LevelSystem();

        private int _level = 1;
        private long _exp;
        public int FreePoints { get; private set; }
        public int SpentPoints { get; private set; }

        public int GetLevel() => _level;
        public long GetExp() => _exp;
        /// <summary>XP the current level needs to reach the next.</summary>
        public long GetNeedExp() => 100L * _level * _level;

        public void AddExp(long xp)
        {
            _exp += Math.Max(0, xp);
            while (_exp >= GetNeedExp())
            {
                _exp -= GetNeedExp();
                _level++;
                FreePoints += PointsPerLevel;
            }
        }

        /// <summary>Takes up to xp of the XP toward the next level; returns what it took.</summary>
        public long RemoveExp(long xp)
        {
            long taken = Math.Min(_exp, Math.Max(0, xp));
            _exp -= taken;
            return taken;
        }

        public void SpendPoints(int points)
        {
            int n = Math.Min(points, FreePoints);
            FreePoints -= n;
            SpentPoints += n;
        }

        public void ResetLevel()
        {
            _level = 1;
            _exp = 0;
            FreePoints = SpentPoints = 0;
        }

        public void ResetPoints()
        {
            FreePoints += SpentPoints;
            SpentPoints = 0;
        }
    }
}
