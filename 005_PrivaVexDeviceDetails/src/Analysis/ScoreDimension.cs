namespace PrivaVex.DeviceDetails.Analysis;

/// <summary>
/// One scoring dimension feeding <see cref="UpgradeScoring.Combine"/>. <paramref name="Value"/>
/// is the already-computed metric in <c>[0, 100]</c> — for utilisation dimensions this is the live
/// usage itself (high usage = high score = more urgency), and for headroom dimensions
/// (<see cref="UpgradeScoring.CapacityHeadroom"/>, <see cref="UpgradeScoring.SlotHeadroom"/>) it is
/// measured as 100 = lots of room left.
/// </summary>
public readonly record struct ScoreDimension(int Weight, double Value, bool IsAvailable);
