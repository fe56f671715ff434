/*
 * Stand-in for the EpicMMO mod, which can't be had here: its level system under the mod's own
 * names. A level and XP that AddExp raises through the levels, each level needing more; points
 * that each level grants, spent in the mod's own window; a reset of the spent points, and the
 * console's level setting, which also gives the points back.
 */
using System;

namespace EpicMMOSystem
{
    public class LevelSystem
    {
        private const int PointsPerLevel = 5;
        public static LevelSystem Instance { get; } = new LevelSystem();

        private int _level = 1, _freePoints, _spentPoints;
        private long _exp;

        public int getLevel() => _level;
        public long getCurrentExp() => _exp;
        /// <summary>The XP that the level addLvl levels above the current one needs to reach the next.</summary>
        public long getNeedExp(int addLvl = 0) => 100L * (_level + addLvl) * (_level + addLvl);
        private void setCurrentExp(long value) => _exp = value;

        public void AddExp(int exp)
        {
            _exp += Math.Max(0, exp);
            while (_exp >= getNeedExp())
            {
                _exp -= getNeedExp();
                _level++;
                _freePoints += PointsPerLevel;
            }
        }

        public void ResetAllParameter()
        {
            _freePoints += _spentPoints;
            _spentPoints = 0;
        }

        public void terminalSetLevel(int value)
        {
            _level = value;
            _exp = 0;
            _freePoints = (value - 1) * PointsPerLevel;
            _spentPoints = 0;
        }
    }
}
