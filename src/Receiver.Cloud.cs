namespace Fenroria;

public sealed partial class Receiver
{
    /// <summary>Open the cloud copy's manifest and take the transfer from it, or fall back to the
    /// sender's computer when it can't be read. Runs on the main thread.</summary>
    async Task CloudOpen(Guid id, CloudInfo o, CloudProvider provider, Live l, byte[] key)
    {
        CloudManifest? manifest = null;
        Exception? fail = null;
        try
        {
            var box = await Task.Run(() => CloudDownload.Whole(provider, o.m, o.a == true));
            manifest = (CloudSeal.Open(box, key, CloudSeal.ManifestAad) is { } plain ? Json.Decode<CloudManifest>(plain) : null)
                ?? throw new CloudException("the cloud copy’s list of files didn’t decrypt");
            var h = manifest.header;
            var parts = manifest.parts ?? manifest.files.Select(f => new List<string> { f }).ToList();
            if (h.transferID != id || parts.Count != h.files.Count || h.files.Where((f, i) => f.index != i).Any())
                throw new CloudException("the cloud copy’s list of files doesn’t match this transfer");
            manifest.parts = parts;
        }
        catch (Exception e) { fail = e; }
        l.Dialing = false;
        // The answer is for this attempt only: a transfer removed or restarted meanwhile ignores it.
        if (!live.TryGetValue(id, out var cur) || !ReferenceEquals(cur, l) || Find(id) is not { } t) return;
        if (fail != null || manifest == null) { CloudGiveUp(id, fail ?? new CloudException("no manifest")); return; }
        ApplyManifest(id, t, manifest.header);
        l.Cloud = o;
        l.CloudParts = manifest.parts!;
        l.CloudPer = manifest.y ?? int.MaxValue;
        t.viaCloud = o.v;
        if (t.accepted) StartCloud(id);
        Changed();
    }
}
