/*
 * A notice with text, severity, dismiss delay and motion, which defaults to none.
 */
namespace Selbebex.Core.Hud;

public sealed record HudNotice(
    string Text,
    NoticeSeverity Severity,
    TimeSpan DismissAfter,
    NoticeMotion Motion = NoticeMotion.None);
