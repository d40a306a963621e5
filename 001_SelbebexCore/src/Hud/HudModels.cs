using System.Diagnostics.CodeAnalysis;

namespace Selbebex.Core.Hud;

/// <summary>Everything the heads-up display can show.</summary>
public enum HudMode { Hidden, Recording, Processing, Notice }

/// <summary>
/// Severity of a message shown in Notice mode on the heads-up display.
/// </summary>
public enum NoticeSeverity { Info, Warning, Error }

/// <summary>The single transient that moves.</summary>
public enum NoticeMotion { None, QuotaDance, ErrorGlitch, SavedBreath }
