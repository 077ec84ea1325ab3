using System;

namespace NorseSense
{
    // How a row reads: InfoBox.Fold keeps the highest values first. Normal is a plain row.
    internal enum Tone { None = 0, Normal = 0, Good = 1, Warn = 2, Bad = 3 }

    public enum ViewMode { Off, Spawns, Repairs, Comfort }

    [Flags]
    public enum ViewModes { Spawns = 1, Repairs = 2, Comfort = 4, All = Spawns | Repairs | Comfort }

    // The verdict on one cell of ground.
    internal enum SpawnCell { Unknown, Blocked, Protected, Exposed, Steep, Water, RaidOnly }

    public enum EditPermission { BuilderOrWard, AdminsOnly }

    public enum MarkerImport { All, Filtered, None }
}
