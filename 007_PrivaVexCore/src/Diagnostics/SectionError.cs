using System;

namespace PrivaVex.Core.Diagnostics;

/// <summary>
/// An error shown in a page's error banner: a title naming the section, the user-facing
/// message and the technical detail. Produced by <see cref="ErrorHandler"/>.
/// Immutable: assign only via object initializer.
/// </summary>
public sealed class SectionError
{
    /// <summary>The banner heading, naming the section that failed, for example <c>Migration error</c>.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>What went wrong, in words for the user.</summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>The exception type and message chain; empty when no exception was involved.</summary>
    public string Detail { get; init; } = string.Empty;

    /// <summary>Local time the error was reported.</summary>
    public DateTime Timestamp { get; init; }

    /// <summary>True when there is a message to show.</summary>
    public bool HasError => !string.IsNullOrWhiteSpace(Message);
}
