/*
 * Defines a record of five strings describing one installed content entry.
 */
namespace MimeRen.Services;

/// <summary>
/// Instances with the same five values compare equal.
/// </summary>
public sealed record InstalledContent(string ProjectId, string Kind, string FileName, string Sha512, string VersionId);
