/*
 * Records that pair library counts of files, originals and modified entries with per-folder
 * counts.
 */
using System.Collections.Concurrent;
using DORSANOR.Domain;

namespace DORSANOR.Application;

public sealed record LibraryOverview(
    LibraryStatistics Statistics,
    IReadOnlyList<LibraryFolderCount> Folders);

public sealed record LibraryStatistics(
    long Files,
    long Originals,
    long Modified);
