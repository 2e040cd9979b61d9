/*
 * Holds a drive type, a readiness flag and a format string together as one immutable value.
 */
using System.IO;

namespace FlowDesk.Infrastructure.Indexing;

/// <summary>
/// Record struct equality compares all three members by value.
/// </summary>
internal readonly record struct IndexRootVolume(DriveType DriveType, bool IsReady, string Format);
