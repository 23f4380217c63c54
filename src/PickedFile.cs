namespace Fenroria;

/// A file picked to send: where it is on disk, its '/'-separated path inside the package, and its size.
public sealed record PickedFile(string Path, string RelativePath, long Size);
