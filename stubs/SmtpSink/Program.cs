// Stand-in for the SMTP server the program mails through (SendEmail, NLog's MailTarget): listens on
// 127.0.0.1, plain SMTP without TLS, accepts any login and every message, and writes each message
// as <folder>/<time>-<n>.eml with its envelope sender and recipients on top.
//   usage: SmtpSinkStandIn <port> <mail folder>
using System.Net;
using System.Net.Sockets;
using System.Text;

var port = int.Parse(args[0]);
var folder = Directory.CreateDirectory(args[1]).FullName;
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SMTP sink on 127.0.0.1:{port}, mail in {folder}");
var count = 0;
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)) { IsBackground = true }.Start();
}

void Serve(TcpClient client)
{
    using (client)
    using (var stream = client.GetStream())
    using (var reader = new StreamReader(stream, Encoding.ASCII))
    using (var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
    {
        writer.WriteLine("220 localhost SMTP sink");
        string from = null; var to = new List<string>();
        try
        {
            for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                var verb = line.Split(' ')[0].ToUpperInvariant();
                switch (verb)
                {
                    case "EHLO":
                        writer.WriteLine("250-localhost"); writer.WriteLine("250-AUTH LOGIN PLAIN"); writer.WriteLine("250 8BITMIME");
                        break;
                    case "HELO": writer.WriteLine("250 localhost"); break;
                    case "AUTH":
                        var parts = line.Split(' ');
                        if (parts[1].ToUpperInvariant() == "LOGIN")
                        {
                            if (parts.Length < 3) { writer.WriteLine("334 VXNlcm5hbWU6"); reader.ReadLine(); }
                            writer.WriteLine("334 UGFzc3dvcmQ6"); reader.ReadLine();
                        }
                        else if (parts.Length < 3) { writer.WriteLine("334 "); reader.ReadLine(); }
                        // Every AUTH ends in 235 whatever credentials were sent; a real SMTP
                        // server checks them and answers 535 when they are wrong.
                        writer.WriteLine("235 Authentication successful");
                        break;
                    case "MAIL": from = line.Substring(line.IndexOf(':') + 1).Trim(); to.Clear(); writer.WriteLine("250 OK"); break;
                    // RCPT is accepted even before any MAIL, and DATA even with no recipient,
                    // where an SMTP server answers 503 for a bad sequence of commands.
                    case "RCPT": to.Add(line.Substring(line.IndexOf(':') + 1).Trim()); writer.WriteLine("250 OK"); break;
                    case "DATA":
                        writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                        var message = new StringBuilder();
                        for (var l = reader.ReadLine(); l != null && l != "."; l = reader.ReadLine())
                            message.Append(l.StartsWith("..") ? l.Substring(1) : l).Append("\r\n");
                        var name = $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref count)}.eml";
                        File.WriteAllText(Path.Combine(folder, name), $"X-Envelope-From: {from}\r\nX-Envelope-To: {string.Join(", ", to)}\r\n{message}");
                        writer.WriteLine("250 OK queued as " + name);
                        break;
                    case "RSET": from = null; to.Clear(); writer.WriteLine("250 OK"); break;
                    case "NOOP": writer.WriteLine("250 OK"); break;
                    case "QUIT": writer.WriteLine("221 Bye"); return;
                    default: writer.WriteLine("502 Command not implemented"); break;
                }
            }
        }
        catch (IOException) { }
    }
}
