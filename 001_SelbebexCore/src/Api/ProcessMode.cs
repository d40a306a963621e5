using System.Diagnostics.CodeAnalysis;

namespace Selbebex.Core.Api;

/// <summary>Wire value of the <c>mode</c> form field on cloud transcribe/process requests.</summary>
public enum ProcessMode
{
    /// <summary>
    /// Renaming members can change the mode value the server receives.
    /// </summary>
    Raw,
    Clean,
    Translate,
}
