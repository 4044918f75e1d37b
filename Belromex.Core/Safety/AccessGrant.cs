/*
 * Record of an actor's access mode for a source and when it was granted.
 */
namespace Belromex.Core.Safety;

public sealed record AccessGrant(string SourceId, AccessMode Mode, string Actor, DateTimeOffset GrantedAt);
