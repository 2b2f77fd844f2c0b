namespace PrivaVex.Thermal.ViewModels;

/// <summary>
/// One entry of the Monitor page's poll-interval list.
/// </summary>
/// <param name="Label">The text shown, for example "0.5 s".</param>
/// <param name="Milliseconds">The poll interval; 0 marks the Custom entry.</param>
public sealed record IntervalOption(string Label, int Milliseconds);
