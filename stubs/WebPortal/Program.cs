// Stand-in for the web shop portal and its servers, on 127.0.0.1, for running the web shop link
// where none can be had:
//   POST /SecDataLoad.asmx          the portal's SOAP service, direct and normalised (DataCall*) forms
//   GET  /api/CMRSControl           the control service, REST: the portal's own address as connectionurl
//   POST /CMRSControlWS.asmx        the control service, SOAP (GetConnection)
//   GET  /JalbeTec/<file>           the update server: each file of <data>/JalbeTec/, the update
//                                   file JalbeTecUpdate.txt and the installer that it names
// The control service also stands in for the licence server, so it never gives a licence key.
//   usage: WebPortalStandIn <port> <data folder>
using System.Data;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using WebPortalStandIn;

// Reads the port and data folder from the command line, then maps each route on a loopback-only
// host. The two SOAP routes read the envelope into a method name and a case-insensitive map of
// argument elements. The portal route then picks the call: the upper-cased "method" argument of a
// DataCall* request, or else the SOAP method name itself. It hands that call to the Portal object,
// and Soap.Reply wraps what comes back. A DataTable goes out as its schema followed by a DiffGram,
// and a call name it does not know gives a SOAP fault with status 500.
var port = int.Parse(args[0]);
var data = Path.GetFullPath(args[1]);
Directory.CreateDirectory(data);
var portal = new Portal(data);

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

string Own(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

app.MapGet("/api/CMRSControl", (HttpContext c) => Results.Json(new
{
    LastError = "",
    connectionurl = Own(c),
    licencekey = "",
    flags = "N",
    cmlicencekey = ""
}));

app.MapGet("/JalbeTec/{name}", (string name) =>
{
    var file = Path.Combine(data, "JalbeTec", name);
    return File.Exists(file) ? Results.File(file) : Results.NotFound();
});

app.MapPost("/CMRSControlWS.asmx", async (HttpContext c) =>
{
    var (method, _) = await Soap.Read(c.Request);
    if (!method.Equals("GetConnection", StringComparison.OrdinalIgnoreCase)) return Soap.Fault("Unknown method " + method);
    var dt = new DataTable("Connection");
    foreach (var col in new[] { "connectionurl", "LicenceKey", "Flags", "CMLicenceKey", "LastError" }) dt.Columns.Add(col);
    dt.Rows.Add(Own(c), "", "N", "", "");
    return Soap.Reply(method, dt);
});

app.MapPost("/SecDataLoad.asmx", async (HttpContext c) =>
{
    var (method, a) = await Soap.Read(c.Request);
    string key = Soap.Text(a, "strKey");
    var normalised = method.StartsWith("DataCall", StringComparison.OrdinalIgnoreCase);
    var call = normalised ? Soap.Text(a, "method").ToUpperInvariant() : method.ToUpperInvariant();
    object P(int n, string direct) => normalised ? Soap.Any(a, "p" + n) : Soap.Direct(a, direct);
    portal.Log(key, method + " " + call);
    try
    {
        object result = call switch
        {
            "GETSETTING" => portal.GetSetting(key, (string)P(1, "strID")),
            "GETSERVERUTC" => portal.GetServerUtc(key),
            "UPLOADSTART" => portal.UploadStart(key),
            "UPLOADFILE" => portal.UploadFile(key, Soap.Bytes(P(1, "data")), (string)P(2, "fileName"), Soap.Bool(P(3, "append"))),
            "PROCESSFILE" => portal.ProcessFile(key, (string)P(1, "processType")),
            "UPLOADCOMPLETE" => portal.UploadComplete(key),
            "UPLOADIMAGE" => portal.UploadImage(key, (string)P(1, "season"), (string)P(2, "design"), Convert.ToInt16(P(3, "pictureId")), Soap.Bytes(P(4, "picture"))),
            "GETMISSINGIMAGES" => portal.GetMissingImages(key, normalised && (P(1, null) as string) == "Y"),
            "GETDATALIST" => portal.GetDataList(key),
            "EXTRACT" => portal.Extract(key, (string)P(1, "dataName")),
            "REMOVEEXTRACTED" => portal.RemoveExtracted(key, (string)P(1, "code")),
            _ => null
        };
        if (result == null) return Soap.Fault("Unknown method " + call);
        return Soap.Reply(method, result);
    }
    catch (PortalError e)
    {
        // A site the portal does not know: failure in the form each reply has.
        if (call == "GETMISSINGIMAGES")
        {
            var dt = new DataTable("Errors"); dt.Columns.Add("ErrorID"); dt.Columns.Add("ErrorDesc"); dt.Rows.Add("1", e.Message);
            return Soap.Reply(method, dt);
        }
        return Soap.Reply(method, call == "EXTRACT" ? Array.Empty<byte>() : "F" + e.Message);
    }
});

Console.WriteLine($"Web portal stand-in on 127.0.0.1:{port}, data in {data}");
app.Run();

/// <summary>SOAP 1.1 document/literal as the program's web reference proxies send it.</summary>
static class Soap
{
    public const string Ns = "http://tempuri.org/";
    static readonly XNamespace Env = "http://schemas.xmlsoap.org/soap/envelope/";
    static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

    public static async Task<(string method, Dictionary<string, XElement> args)> Read(HttpRequest request)
    {
        var doc = await XDocument.LoadAsync(request.Body, LoadOptions.None, default);
        var call = doc.Root.Element(Env + "Body").Elements().First();
        return (call.Name.LocalName, call.Elements().ToDictionary(e => e.Name.LocalName, StringComparer.OrdinalIgnoreCase));
    }

    public static string Text(Dictionary<string, XElement> a, string name) => a.TryGetValue(name, out var e) ? e.Value : null;

    public static object Direct(Dictionary<string, XElement> a, string name) => name != null && a.TryGetValue(name, out var e) ? e.Value : null;

    /// <summary>An object parameter: its xsi:type says what it is; an omitted one is null.</summary>
    public static object Any(Dictionary<string, XElement> a, string name)
    {
        if (!a.TryGetValue(name, out var e) || e.Attribute(Xsi + "nil")?.Value == "true") return null;
        var type = e.Attribute(Xsi + "type")?.Value ?? "";
        type = type.Substring(type.IndexOf(':') + 1);
        return type switch
        {
            "base64Binary" => Convert.FromBase64String(e.Value),
            "boolean" => XmlConvert.ToBoolean(e.Value),
            "short" => XmlConvert.ToInt16(e.Value),
            "int" => XmlConvert.ToInt32(e.Value),
            _ => e.Value
        };
    }

    public static byte[] Bytes(object v) => v switch { byte[] b => b, string s => Convert.FromBase64String(s), _ => Array.Empty<byte>() };
    public static bool Bool(object v) => v switch { bool b => b, string s => XmlConvert.ToBoolean(s), _ => false };

    public static IResult Reply(string method, object result)
    {
        var sb = new StringBuilder();
        using (var w = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = false }))
        {
            w.WriteStartElement("soap", "Envelope", Env.NamespaceName);
            w.WriteAttributeString("xmlns", "xsi", null, Xsi.NamespaceName);
            w.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");
            w.WriteStartElement("Body", Env.NamespaceName);
            w.WriteStartElement(method + "Response", Ns);
            w.WriteStartElement(method + "Result", Ns);
            switch (result)
            {
                case DataTable dt:
                    dt.WriteXmlSchema(w);
                    dt.WriteXml(w, XmlWriteMode.DiffGram);
                    break;
                case byte[] b:
                    if (method.Equals("DataCallObject", StringComparison.OrdinalIgnoreCase)) w.WriteAttributeString("xsi", "type", Xsi.NamespaceName, "xsd:base64Binary");
                    w.WriteBase64(b, 0, b.Length);
                    break;
                default:
                    w.WriteString((string)result);
                    break;
            }
            w.WriteEndDocument();
        }
        return Results.Text(sb.ToString().Replace("encoding=\"utf-16\"", "encoding=\"utf-8\""), "text/xml; charset=utf-8");
    }

    public static IResult Fault(string message) => Results.Text(
        $"<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"{Env.NamespaceName}\"><soap:Body><soap:Fault><faultcode>soap:Server</faultcode><faultstring>{System.Security.SecurityElement.Escape(message)}</faultstring></soap:Fault></soap:Body></soap:Envelope>",
        "text/xml; charset=utf-8", statusCode: 500);
}
