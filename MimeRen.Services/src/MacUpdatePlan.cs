namespace MimeRen.Services;

/// <summary>What the relauncher script needs to swap a Mac install.</summary>
public sealed record MacUpdatePlan(
    string Target,          // the .app bundle to swap
    string Dmg,             // the image to mount, carrying the replacement
    string Envelope,        // its signed envelope
    string CurrentVersion,  // the version currently installed
    int ParentPid);         // the process to wait for before touching the bundle

/// <summary>A signed Mac release, and the job that names it.</summary>
public sealed record MacUpdateCandidate(SignedRelease Release, string Job);
