/*
 * Plain data records for a boost run. One record describes a process: its PID, start value, path,
 * memory and current and target priorities. The other holds the power-plan state, the chosen game,
 * the list of background processes, the memory reading taken before the run and the profile name.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace GarsaTor
{
    public sealed class BoostProcess713
    {
        /// <summary>
        /// MemoryMb of 0 or less is left out of ToString. Kind tells how Games715.Detect recognised
        /// the game.
        /// </summary>
        public int Id; public long Started; public string Name, Path = "", Kind = ""; public int Priority, TargetPriority; public long MemoryMb;
        public override string ToString() { return Name + " · PID " + Id + (MemoryMb > 0 ? " · RAM " + MemoryMb + " МБ" : ""); }
    }

    public sealed class BoostSnapshot713
    {
        public bool PowerChanged, PowerCreated;
        public string Power = "", PowerTarget = "";
        public BoostProcess713 Game;
        public bool PriorityChanged;
        /// <summary>
        /// The default target is AboveNormal, stored as its integer value so it can be kept
        /// alongside the int priority fields of BoostProcess713.
        /// </summary>
        public int PriorityTarget = (int)ProcessPriorityClass.AboveNormal;
        public List<BoostProcess713> Background = new List<BoostProcess713>();
        public long MemoryBefore;
        public string Profile = "safe", StartedUtc;
    }
}
