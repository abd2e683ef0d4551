namespace NeoTree.Core.Scanning;

/// <summary>One extension: how many files carry it and how much space they take.</summary>
public sealed record ExtensionStat(string Extension, long Count, long Size, FileCategory Category);

/// <summary>One category: the sum over all of its extensions.</summary>
public sealed record CategoryStat(FileCategory Category, long Count, long Size);

/// <summary>A file ranked by its size.</summary>
public sealed record LargeFile(string Path, string Name, long Size, DateTime Modified);

/// <summary>One bucket of the age distribution, identified by its label.</summary>
public sealed record AgeBucket(string Label, long Count, long Size);
