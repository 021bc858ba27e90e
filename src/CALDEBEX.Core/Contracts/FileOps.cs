/*
 * Immutable result records for file operations: per-file size and write time, files grouped under
 * one hash, folder totals with file counts, and per-category organize tallies.
 */
using System;
using System.Collections.Generic;

namespace CALDEBEX.Core.Contracts;

public record FileSizeInfo(
    string Path,
    long SizeBytes,
    DateTime LastWriteUtc);

public record DuplicateGroup(
    string Hash,
    long SizeBytes,
    IReadOnlyList<string> Files);

public record FolderSizeInfo(
    string Path,
    long SizeBytes,
    int FileCount);

public record OrganizeResult(
    int FilesMoved,
    int FilesSkipped,
    IReadOnlyDictionary<string, int> CountByCategory,
    bool DryRun);
