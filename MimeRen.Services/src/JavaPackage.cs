/*
 * Immutable record carrying five strings, with equality comparing all five values.
 */
namespace MimeRen.Services;

public sealed record JavaPackage(
    string Rid,
    string Archive,
    string Sha256,
    string Executable,
    string Jvm);
