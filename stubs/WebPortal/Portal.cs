// Stand-in for the web shop portal (see Program.cs): the portal's own work, per site key, kept in
// the data folder so a run can see what arrived and queue what the program downloads.
//   <data>/<site key>/settings/<ID>.txt      settings GetSetting answers (VERSION ...); the folder makes the site
//                                            (the program writes its upload files with the platform's line ends)
//   <data>/<site key>/uploads/<file>         files as UploadFile received them
//   <data>/<site key>/tables/<table>.json    each uploaded table, decoded, after ProcessFile or UploadComplete
//   <data>/<site key>/images/<season>/<design>/<picture id>   uploaded images
//   <data>/<site key>/queue/<code>/<file>    files waiting for download (PA, CH, OR, EV, CL, RL, NO, SS, ST, GE<name>)
//   <data>/<site key>/calls.log              each call as it came: the SOAP method, then the portal call
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace WebPortalStandIn;

sealed class Portal
{
    readonly string data;
    static readonly object Lock = new();
    readonly Dictionary<string, (DateTime started, List<string> files)> uploads = new();

    public Portal(string dataFolder) { data = dataFolder; }

    /// <summary>A site is a key naming a folder with settings.</summary>
    bool IsSite(string key, out string folder)
    {
        folder = Path.Combine(data, key ?? "");
        return !string.IsNullOrEmpty(key) && key.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && Directory.Exists(Path.Combine(folder, "settings"));
    }

    string Site(string key) => IsSite(key, out var folder) ? folder : throw new PortalError("Unknown site key " + key);

    public void Log(string key, string line)
    {
        if (IsSite(key, out var folder))
            lock (Lock) File.AppendAllText(Path.Combine(folder, "calls.log"), line + "\n");
    }

    /// <summary>"O" and the value; an empty reply when the site has no such setting.</summary>
    public string GetSetting(string key, string id)
    {
        var file = Path.Combine(Site(key), "settings", id + ".txt");
        return File.Exists(file) ? "O" + File.ReadAllText(file).Trim() : "";
    }

    public string GetServerUtc(string key) { Site(key); return "OK" + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }

    public string UploadStart(string key)
    {
        Site(key);
        lock (Lock)
        {
            if (uploads.TryGetValue(key, out var u) && DateTime.UtcNow - u.started < TimeSpan.FromHours(1)) return "FUpload still in progress";
            uploads[key] = (DateTime.UtcNow, new List<string>());
        }
        return "OK";
    }

    public string UploadFile(string key, byte[] chunk, string fileName, bool append)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Site(key), "uploads")).FullName;
        var name = Path.GetFileName(fileName);
        using (var f = new FileStream(Path.Combine(folder, name), append ? FileMode.Append : FileMode.Create)) f.Write(chunk);
        lock (Lock) if (uploads.TryGetValue(key, out var u) && !u.files.Contains(name)) u.files.Add(name);
        File.WriteAllText(Path.Combine(folder, ".last"), name);
        return "OK";
    }

    /// <summary>Imports the file uploaded last; a process type ending in M (not ZZ) merges into the table.</summary>
    public string ProcessFile(string key, string processType)
    {
        var last = Path.Combine(Site(key), "uploads", ".last");
        if (!File.Exists(last)) return "FNothing uploaded";
        var name = File.ReadAllText(last);
        Import(key, name, processType);
        lock (Lock) if (uploads.TryGetValue(key, out var u)) u.files.Remove(name);
        return "OK";
    }

    /// <summary>Ends the upload; files that were not processed one by one are imported now.</summary>
    public string UploadComplete(string key)
    {
        Site(key);
        List<string> files;
        lock (Lock)
        {
            if (!uploads.Remove(key, out var u)) return "FNo upload in progress";
            files = u.files;
        }
        foreach (var f in files) Import(key, f, "");
        return "OK";
    }

    void Import(string key, string fileName, string processType)
    {
        var bytes = File.ReadAllBytes(Path.Combine(Site(key), "uploads", fileName));
        if (fileName.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
        {
            using var gz = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
            using var ms = new MemoryStream(); gz.CopyTo(ms); bytes = ms.ToArray();
        }
        var table = Path.GetFileName(fileName).Split('.')[0];
        var lines = Encoding.UTF8.GetString(bytes).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
        var columns = lines.Count == 0 ? new List<TableColumn>() : lines[0].Split('\t').Select(c => { var p = c.Split('|'); return new TableColumn { Name = p[0], Type = p.Length > 1 ? p[1] : "" }; }).ToList();
        var rows = lines.Skip(1).Select(l => l.Split('\t').Select(Unescape).ToList()).ToList();
        for (var i = 0; i < columns.Count; i++)
            if (columns[i].Type == "datetime") foreach (var r in rows) if (i < r.Count) r[i] = r[i].Trim('#');

        var merge = processType.EndsWith("M") && !processType.StartsWith("ZZ");
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(Site(key), "tables")).FullName, table + ".json");
        if (merge && File.Exists(path))
        {
            var old = JsonSerializer.Deserialize<UploadedTable>(File.ReadAllText(path));
            var keys = rows.Select(r => r.FirstOrDefault()).ToHashSet();
            rows = old.Rows.Where(r => !keys.Contains(r.FirstOrDefault())).Concat(rows).ToList();
        }
        File.WriteAllText(path, JsonSerializer.Serialize(new UploadedTable { Table = table, ProcessType = processType, Columns = columns, Rows = rows }));
    }

    /// <summary>The upload escapes: /// is "/", //t a tab, //r and //n the line breaks.</summary>
    static string Unescape(string s)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] == '/' && i + 2 < s.Length && s[i + 1] == '/')
            {
                var c = s[i + 2] switch { '/' => '/', 't' => '\t', 'r' => '\r', 'n' => '\n', _ => '\0' };
                if (c != '\0') { sb.Append(c); i += 2; continue; }
            }
            sb.Append(s[i]);
        }
        return sb.ToString();
    }

    public string UploadImage(string key, string season, string design, short pictureId, byte[] picture)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Site(key), "images", Safe(season), Safe(design))).FullName;
        File.WriteAllBytes(Path.Combine(folder, pictureId.ToString(CultureInfo.InvariantCulture)), picture ?? Array.Empty<byte>());
        return "OK";
    }

    /// <summary>The stock received (Stock table: Season, Design, UID) whose design has no image yet; ImageNo when asked for.</summary>
    public DataTable GetMissingImages(string key, bool withImageNo)
    {
        var site = Site(key);
        var dt = new DataTable("MissingImages");
        dt.Columns.Add("Season"); dt.Columns.Add("Design"); dt.Columns.Add("StockUID", typeof(int));
        if (withImageNo) dt.Columns.Add("ImageNo", typeof(int));
        var path = Path.Combine(site, "tables", "Stock.json");
        if (!File.Exists(path)) return dt;
        var stock = JsonSerializer.Deserialize<UploadedTable>(File.ReadAllText(path));
        int Col(string n) => stock.Columns.FindIndex(c => c.Name.Equals(n, StringComparison.OrdinalIgnoreCase));
        int s = Col("Season"), d = Col("Design"), u = Col("UID");
        if (s < 0 || d < 0 || u < 0) return dt;
        foreach (var r in stock.Rows)
        {
            if (Directory.Exists(Path.Combine(site, "images", Safe(r[s]), Safe(r[d])))) continue;
            var row = dt.NewRow(); row["Season"] = r[s]; row["Design"] = r[d]; row["StockUID"] = int.Parse(r[u], CultureInfo.InvariantCulture);
            if (withImageNo) row["ImageNo"] = 1;
            dt.Rows.Add(row);
        }
        return dt;
    }

    static string Safe(string s) => string.Concat((s ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    /// <summary>The generic data sets waiting (GE&lt;name&gt; queues), pipe-separated.</summary>
    public string GetDataList(string key)
    {
        var queue = Path.Combine(Site(key), "queue");
        if (!Directory.Exists(queue)) return "";
        return string.Join("|", Directory.GetDirectories(queue, "GE*").Where(d => Directory.EnumerateFiles(d).Any()).Select(d => Path.GetFileName(d).Substring(2)).OrderBy(n => n));
    }

    /// <summary>The first file queued for a data set; "!" asks for it gzipped, NO&lt;start&gt; asks for notes changed since start.</summary>
    public byte[] Extract(string key, string name)
    {
        var site = Site(key);
        var gzip = name.StartsWith("!");
        if (gzip) name = name.Substring(1);
        string since = null;
        if (name.StartsWith("NO")) { since = name.Substring(2); name = "NO"; }
        var file = First(site, name);
        if (file == null) return Array.Empty<byte>();
        var bytes = File.ReadAllBytes(file);
        if (since != null) bytes = NotesSince(bytes, since);
        if (!gzip) return bytes;
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest, true)) gz.Write(bytes);
        return ms.ToArray();
    }

    /// <summary>Notes rows whose last_modified is at or after the start the program sent (its last server time).</summary>
    static byte[] NotesSince(byte[] bytes, string since)
    {
        var lines = Encoding.UTF8.GetString(bytes).Split("\r\n").ToList();
        var col = lines[0].Replace("\"", "").Split('|').ToList().FindIndex(c => c.Equals("last_modified", StringComparison.OrdinalIgnoreCase));
        if (col < 0 || !DateTime.TryParse(since.Length > 19 ? since.Substring(0, 19) : since, CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)) return bytes;
        var kept = lines.Skip(1).Where(l => l.Length > 0 && (l.Split('|').Length <= col || !DateTime.TryParse(l.Split('|')[col], CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) || t >= start));
        return Encoding.UTF8.GetBytes(string.Join("\r\n", new[] { lines[0] }.Concat(kept)) + "\r\n");
    }

    public string RemoveExtracted(string key, string code)
    {
        var file = First(Site(key), code);
        if (file == null) return "FNothing to remove for " + code;
        File.Delete(file);
        return "OK";
    }

    static string First(string site, string code)
    {
        var folder = Path.Combine(site, "queue", Safe(code));
        return Directory.Exists(folder) ? Directory.EnumerateFiles(folder).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault() : null;
    }
}

sealed class PortalError : Exception { public PortalError(string m) : base(m) { } }

sealed class TableColumn { public string Name { get; set; } public string Type { get; set; } }

sealed class UploadedTable
{
    public string Table { get; set; }
    public string ProcessType { get; set; }
    public List<TableColumn> Columns { get; set; }
    public List<List<string>> Rows { get; set; }
}
