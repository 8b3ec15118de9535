/*
 * Stores the installed version and, for each file, its last write time and hash in an XML file,
 * letting PatchEngine skip rehashing unchanged files. The constructor loads the file. Callers then
 * read and update entries in memory, and Save rewrites the whole file from the dictionary.
 */
using System.Diagnostics;
using System.Text;
using System.Xml;

namespace CurioPatcher;

public class TargetCache
{
    private readonly string _fileName;
    /// <summary>
    /// Keys are full paths compared without regard to case, so paths differing only in case share
    /// one entry.
    /// </summary>
    private readonly Dictionary<string, TargetCacheItem> _items = new(StringComparer.CurrentCultureIgnoreCase);

    public class TargetCacheItem
    {
        public long LastWrite { get; init; }
        public Guid FileHash { get; init; }
    }

    public string? CurrentVersion { get; set; }

    public TargetCache(string filename)
    {
        _fileName = filename;
        Load();
    }

    public TargetCacheItem? GetCacheItem(string key)
    {
        return _items.TryGetValue(key, out var val) ? val : null;
    }

    public void Remove(string key)
    {
        _items.Remove(key);
    }

    public void SetCacheItem(string key, long lastWrite, Guid fileHash)
    {
        _items[key] = new TargetCacheItem() { LastWrite = lastWrite, FileHash = fileHash };
    }

    /// <summary>
    /// A missing file leaves the cache empty. Parse errors are only logged, and entries read before
    /// the error are kept.
    /// </summary>
    public void Load()
    {
        if (!File.Exists(_fileName))
            return;

        try
        {
            var doc = new XmlDocument();
            doc.LoadXml(File.ReadAllText(_fileName));
            if (doc.DocumentElement is null)
                return;

            CurrentVersion = doc.DocumentElement.Attributes["version"]!.Value;
            _items.Clear();
            var fileNodes = doc.DocumentElement?.SelectNodes("File");
            if (fileNodes is null) return;
            foreach (XmlNode node in fileNodes)
            {
                if (node.Attributes is null)
                    continue;

                // A repeated key overwrites the earlier entry.
                _items[node.Attributes["key"]!.Value] = new TargetCacheItem()
                {
                    LastWrite = long.Parse(node.Attributes["lastWrite"]!.Value),
                    FileHash = Guid.Parse(node.Attributes["fileHash"]!.Value)
                };
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Exception: " + ex.Message);
        }
    }

    /// <summary>
    /// Replaces the file entirely, writing one File element per entry under a root that carries the
    /// version.
    /// </summary>
    public void Save()
    {
        var doc = new XmlDocument();
        var root = doc.AppendChild(doc.CreateElement("TargetCache"));
        var attrib = doc.CreateAttribute("version");
        attrib.Value = CurrentVersion;
        root.Attributes.Append(attrib);

        foreach (var item in _items)
        {
            var node = root.AppendChild(doc.CreateElement("File"));
            attrib = doc.CreateAttribute("key");
            attrib.Value = item.Key;
            node.Attributes.Append(attrib);
            attrib = doc.CreateAttribute("lastWrite");
            attrib.Value = item.Value.LastWrite.ToString();
            node.Attributes.Append(attrib);
            attrib = doc.CreateAttribute("fileHash");
            attrib.Value = item.Value.FileHash.ToString();
            node.Attributes.Append(attrib);
        }

        // The using declaration disposes the writer at method end, which flushes and closes the
        // file.
        using var writer = new XmlTextWriter(_fileName, Encoding.UTF8) { Formatting = Formatting.Indented };
        writer.WriteStartDocument();
        doc.WriteTo(writer);
        writer.WriteEndDocument();
    }
}
