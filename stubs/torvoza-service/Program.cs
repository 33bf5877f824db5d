// Stand-in for the torvoZa transfer service (the SOAP server these machines cannot reach), written
// from the calls bratadex makes; it is not the service. It listens on 127.0.0.1 only, answers the
// proxy CONNECT that Mono sends for https when http_proxy points here, does the TLS itself with a
// certificate for the test host, and then serves senden, ruecksendungenAuflisten and empfangen.
// Each accepted file gets a protocol number and is kept in <data>/received; a confirmation reply
// mdb_<protocol>.xml is put on the reply list; files dropped into <data>/inbox are listed too.
// A file whose content it already received is refused as a duplicate (405), as the service does.
// Start it with start.sh beside this file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;

namespace TorvozaStandIn
{
    internal static class Program
    {
        private const string ServicePath = "/eldaws/transfer/v4/TransferService";
        private const string TransferNamespace = "http://v4.transfer.ws.torvoza.at/";
        private static readonly string[] TunnelHosts = { "online-test.torvoza.at", "online-itu5test.torvoza.at" };

        private static int Main(string[] args)
        {
            Dictionary<string, string> options = ParseOptions(args);
            string port = Option(options, "port", "TORVOZA_STANDIN_PORT", "");
            string keys = Option(options, "keys", "TORVOZA_STANDIN_KEYS", "");
            string data = Option(options, "data", "TORVOZA_STANDIN_DATA", "standin-data");
            string pfx = Option(options, "cert", "TORVOZA_STANDIN_CERT", "");
            string pfxPassword = Option(options, "cert-password", "TORVOZA_STANDIN_CERT_PASSWORD", "");
            int portNumber;
            if (!int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out portNumber) || string.IsNullOrWhiteSpace(keys) || pfx.Length == 0)
            {
                Console.Error.WriteLine("usage: torvoza-standin.exe --port N --keys KEY1,KEY2 --cert server.pfx [--cert-password PW] [--data DIR]");
                return 2;
            }

            X509Certificate2 certificate = new X509Certificate2(pfx, pfxPassword);
            Service service = new Service(Path.GetFullPath(data), keys.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0));
            TcpListener listener = new TcpListener(IPAddress.Loopback, portNumber);
            listener.Start();
            Console.WriteLine("event=standin-started port=" + portNumber + " data=" + service.DataDirectory + ".");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread thread = new Thread(() => Serve(client, certificate, service)) { IsBackground = true };
                thread.Start();
            }
        }

        private static void Serve(TcpClient client, X509Certificate2 certificate, Service service)
        {
            try
            {
                using (client)
                {
                    client.ReceiveTimeout = 120000;
                    Stream stream = client.GetStream();
                    HttpRequest request = HttpRequest.Read(stream);
                    if (request == null)
                    {
                        return;
                    }

                    if (request.Method == "CONNECT")
                    {
                        string host = request.Target.Split(':')[0];
                        if (!TunnelHosts.Contains(host, StringComparer.OrdinalIgnoreCase))
                        {
                            // Nothing is ever forwarded: only the test hosts this stand-in plays are tunnelled.
                            WriteResponse(stream, 502, "Bad Gateway", "text/plain", Encoding.ASCII.GetBytes("no route to " + host), false);
                            return;
                        }

                        byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                        stream.Write(established, 0, established.Length);
                        SslStream tls = new SslStream(stream, false);
                        tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
                        stream = tls;
                        request = HttpRequest.Read(stream);
                    }

                    // Keep-alive: Mono reuses the tunnel for the next call of the same run.
                    while (request != null)
                    {
                        bool keepAlive = !string.Equals(request.Header("connection"), "close", StringComparison.OrdinalIgnoreCase);
                        Handle(stream, request, service, keepAlive);
                        if (!keepAlive)
                        {
                            return;
                        }

                        request = HttpRequest.Read(stream);
                    }
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine("event=connection-failed message=\"" + exception.Message.Replace('"', '\'') + "\".");
            }
        }

        private static void Handle(Stream stream, HttpRequest request, Service service, bool keepAlive)
        {
            // A proxy-style request carries the absolute URL; only its path counts here.
            string path = request.Target;
            Uri absolute;
            if (Uri.TryCreate(path, UriKind.Absolute, out absolute))
            {
                path = absolute.AbsolutePath;
            }

            if (!string.Equals(path.TrimEnd('/'), ServicePath, StringComparison.OrdinalIgnoreCase))
            {
                WriteResponse(stream, 404, "Not Found", "text/plain", Encoding.ASCII.GetBytes("unknown path " + path), keepAlive);
                return;
            }

            if (request.Method != "POST")
            {
                WriteResponse(stream, 405, "Method Not Allowed", "text/plain", Encoding.ASCII.GetBytes("POST only"), keepAlive);
                return;
            }

            ServiceReply reply;
            try
            {
                reply = service.Process(request.Header("content-type"), request.Body);
            }
            catch (Exception exception)
            {
                reply = ServiceReply.Fault(exception.Message);
            }

            WriteResponse(stream, reply.HttpStatus, reply.HttpStatus == 200 ? "OK" : "Internal Server Error", reply.ContentType, reply.Body, keepAlive);
        }

        private static void WriteResponse(Stream stream, int status, string reason, string contentType, byte[] body, bool keepAlive)
        {
            string head = "HTTP/1.1 " + status.ToString(CultureInfo.InvariantCulture) + " " + reason + "\r\n"
                + "Content-Type: " + contentType + "\r\n"
                + "Content-Length: " + body.Length.ToString(CultureInfo.InvariantCulture) + "\r\n"
                + (keepAlive ? "Connection: keep-alive\r\n" : "Connection: close\r\nProxy-Connection: close\r\n")
                + "\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        private static Dictionary<string, string> ParseOptions(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                options[args[i].TrimStart('-')] = args[i + 1];
            }

            return options;
        }

        private static string Option(Dictionary<string, string> options, string name, string environmentName, string defaultValue)
        {
            string value;
            if (options.TryGetValue(name, out value))
            {
                return value;
            }

            value = Environment.GetEnvironmentVariable(environmentName);
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        internal static byte[] Md5Of(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(data);
            }
        }

        internal static string Hex(byte[] hash)
        {
            return string.Concat(hash.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }

        internal static string Escape(string value)
        {
            return System.Security.SecurityElement.Escape(value ?? string.Empty);
        }

        internal static string Envelope(string operation, string returnContent)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>"
                + "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + "<ns2:" + operation + "Response xmlns:ns2=\"" + TransferNamespace + "\"><return>"
                + returnContent
                + "</return></ns2:" + operation + "Response></soap:Body></soap:Envelope>";
        }
    }

    /// <summary>One HTTP/1.1 request with a Content-Length body (the only framing the client sends).</summary>
    internal sealed class HttpRequest
    {
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Method { get; private set; }

        public string Target { get; private set; }

        public byte[] Body { get; private set; }

        public string Header(string name)
        {
            string value;
            return headers.TryGetValue(name, out value) ? value : string.Empty;
        }

        public static HttpRequest Read(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                head.Append((char)b);
                if (head.Length >= 4 && head[head.Length - 1] == '\n' && head.ToString(head.Length - 4, 4) == "\r\n\r\n")
                {
                    break;
                }
            }

            if (b < 0)
            {
                return null;
            }

            string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            string[] requestLine = lines[0].Split(' ');
            HttpRequest request = new HttpRequest { Method = requestLine[0].ToUpperInvariant(), Target = requestLine.Length > 1 ? requestLine[1] : "/" };
            foreach (string line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    request.headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }

            int length;
            int.TryParse(request.Header("content-length"), NumberStyles.None, CultureInfo.InvariantCulture, out length);
            byte[] body = new byte[length];
            int read = 0;
            while (read < length)
            {
                int count = stream.Read(body, read, length - read);
                if (count <= 0)
                {
                    throw new IOException("connection closed inside the request body");
                }

                read += count;
            }

            request.Body = body;
            return request;
        }
    }

    internal sealed class ServiceReply
    {
        public int HttpStatus { get; set; }

        public string ContentType { get; set; }

        public byte[] Body { get; set; }

        public static ServiceReply Xml(string envelope)
        {
            return new ServiceReply { HttpStatus = 200, ContentType = "text/xml; charset=utf-8", Body = Encoding.UTF8.GetBytes(envelope) };
        }

        public static ServiceReply Fault(string message)
        {
            string envelope = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>" + Program.Escape(message) + "</faultstring></soap:Fault></soap:Body></soap:Envelope>";
            return new ServiceReply { HttpStatus = 500, ContentType = "text/xml; charset=utf-8", Body = Encoding.UTF8.GetBytes(envelope) };
        }

        public static ServiceReply Status(string operation, string code, string message)
        {
            return Xml(Program.Envelope(operation, StatusXml(code, message)));
        }

        public static string StatusXml(string code, string message)
        {
            return "<status><statusCode>" + code + "</statusCode><messages>" + Program.Escape(message) + "</messages></status>";
        }
    }

    /// <summary>A file waiting on the reply list: a confirmation of a sent file or an inbox file.</summary>
    internal sealed class Reply
    {
        public long Protocol { get; set; }

        public string FileName { get; set; }

        public string Path { get; set; }
    }

    internal sealed class Service
    {
        private readonly object sync = new object();
        private readonly HashSet<string> apiKeys;
        private readonly HashSet<string> usedNonces = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<Reply> replies = new List<Reply>();
        private readonly Dictionary<string, Reply> inboxReplies = new Dictionary<string, Reply>(StringComparer.Ordinal);
        private readonly HashSet<string> receivedContents = new HashSet<string>(StringComparer.Ordinal);
        private long nextProtocol;

        public Service(string dataDirectory, IEnumerable<string> keys)
        {
            DataDirectory = dataDirectory;
            apiKeys = new HashSet<string>(keys, StringComparer.Ordinal);
            Directory.CreateDirectory(InboxDirectory);
            Directory.CreateDirectory(ReceivedDirectory);
            Directory.CreateDirectory(OutboxDirectory);
            // Counted on from the seconds since 2020, so a restarted stand-in does not hand out a
            // number a client already recorded as consumed.
            nextProtocol = (long)(DateTime.UtcNow - new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        public string DataDirectory { get; private set; }

        private string InboxDirectory { get { return Path.Combine(DataDirectory, "inbox"); } }

        private string ReceivedDirectory { get { return Path.Combine(DataDirectory, "received"); } }

        private string OutboxDirectory { get { return Path.Combine(DataDirectory, "outbox"); } }

        public ServiceReply Process(string contentType, byte[] body)
        {
            bool multipart = contentType.IndexOf("multipart/related", StringComparison.OrdinalIgnoreCase) >= 0;
            List<MimePart> parts = multipart ? MimePart.Split(body, Parameter(contentType, "boundary")) : new List<MimePart> { new MimePart { Body = body } };
            string start = Parameter(contentType, "start").Trim('<', '>');
            MimePart root = parts.FirstOrDefault(p => p.ContentId == start && start.Length > 0) ?? parts[0];

            XmlDocument document = new XmlDocument { XmlResolver = null };
            document.LoadXml(Encoding.UTF8.GetString(root.Body).TrimStart('\uFEFF'));
            XmlElement operationElement = document.SelectSingleNode("/*[local-name()='Envelope']/*[local-name()='Body']/*") as XmlElement;
            if (operationElement == null)
            {
                return ServiceReply.Fault("no operation element in the SOAP body");
            }

            string operation = operationElement.LocalName;
            if (operation != "senden" && operation != "ruecksendungenAuflisten" && operation != "empfangen")
            {
                return ServiceReply.Fault("unknown operation " + operation);
            }

            string refusal = CheckSecurity(operationElement, operation, multipart);
            if (refusal != null)
            {
                Console.WriteLine("event=request operation=" + operation + " status=" + refusal.Substring(0, 3) + ".");
                return ServiceReply.Status(operation, refusal.Substring(0, 3), refusal.Substring(4));
            }

            ServiceReply reply;
            lock (sync)
            {
                if (operation == "senden")
                {
                    reply = Send(operationElement, parts);
                }
                else if (operation == "ruecksendungenAuflisten")
                {
                    reply = List();
                }
                else
                {
                    reply = Receive(Text(operationElement, "protokollnummer"));
                }
            }

            return reply;
        }

        /// <summary>Returns "code message" for a refused request, or null.</summary>
        private string CheckSecurity(XmlElement operationElement, string operation, bool multipart)
        {
            // senden comes as MTOM, the other two as plain SOAP.
            if (multipart != (operation == "senden"))
            {
                return "559 Unerlaubter Content Type.";
            }

            string nonce = Text(operationElement, "nonce");
            if (Text(operationElement, "created").Length == 0)
            {
                return "555 Created nicht gesetzt.";
            }

            if (nonce.Length == 0)
            {
                return "554 Nonce nicht gesetzt.";
            }

            if (!apiKeys.Contains(Text(operationElement, "apiKey")))
            {
                return "557 API Key ungueltig.";
            }

            if (Text(operationElement, "seriennummer").Length == 0 || Text(operationElement, "kundenpasswort").Length == 0)
            {
                return "558 Seriennummer und/oder Kundenpasswort falsch.";
            }

            lock (sync)
            {
                if (!usedNonces.Add(nonce))
                {
                    return "552 Nonce wurde bereits verwendet.";
                }
            }

            return null;
        }

        private ServiceReply Send(XmlElement operationElement, List<MimePart> parts)
        {
            XmlElement include = operationElement.SelectSingleNode(".//*[local-name()='payload']/*[local-name()='Include']") as XmlElement;
            string cid = include == null ? string.Empty : include.GetAttribute("href");
            cid = cid.StartsWith("cid:", StringComparison.Ordinal) ? cid.Substring(4) : cid;
            MimePart attachment = parts.Skip(1).FirstOrDefault(p => p.ContentId == cid);
            string fileName = Text(operationElement, "dateiName");
            if (fileName.Length == 0 && attachment != null)
            {
                fileName = Parameter(attachment.Header("content-disposition"), "filename");
            }

            fileName = Path.GetFileName(fileName.Replace('\\', '/'));
            if (fileName.Length == 0)
            {
                return ServiceReply.Status("senden", "402", "dateiName nicht gesetzt.");
            }

            if (fileName.Length > 255)
            {
                return ServiceReply.Status("senden", "401", "dateiName zu lange (max 255).");
            }

            if (attachment == null || attachment.Body.Length == 0)
            {
                return ServiceReply.Status("senden", "403", "Datei nicht verarbeitet: keine Datei im Anhang cid:" + cid + ".");
            }

            // A resent file gets no protocol number and no confirmation.
            if (!receivedContents.Add(Program.Hex(Program.Md5Of(attachment.Body))))
            {
                Console.WriteLine("event=request operation=senden status=405 dateiName=" + fileName + ".");
                return ServiceReply.Status("senden", "405", "Datei ist Duplikat.");
            }

            long protocol = nextProtocol++;
            DateTime now = DateTime.Now;
            string stamp = now.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
            File.WriteAllBytes(Path.Combine(ReceivedDirectory, protocol.ToString(CultureInfo.InvariantCulture) + "_" + fileName), attachment.Body);

            // The confirmation of processing names the sent file, its size and its MD5.
            string confirmationName = "mdb_" + protocol.ToString(CultureInfo.InvariantCulture) + ".xml";
            string confirmation = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<mitteilungDerBearbeitung>\n"
                + "  <protokollnummer>" + protocol.ToString(CultureInfo.InvariantCulture) + "</protokollnummer>\n"
                + "  <dateiName>" + Program.Escape(fileName) + "</dateiName>\n"
                + "  <empfangenAm>" + stamp + "</empfangenAm>\n"
                + "  <groesse>" + attachment.Body.Length.ToString(CultureInfo.InvariantCulture) + "</groesse>\n"
                + "  <md5>" + Program.Hex(Program.Md5Of(attachment.Body)) + "</md5>\n"
                + "  <ergebnis>verarbeitet</ergebnis>\n</mitteilungDerBearbeitung>\n";
            Reply reply = new Reply { Protocol = nextProtocol++, FileName = confirmationName };
            reply.Path = Path.Combine(OutboxDirectory, reply.Protocol.ToString(CultureInfo.InvariantCulture) + "_" + confirmationName);
            File.WriteAllText(reply.Path, confirmation, new UTF8Encoding(false));
            replies.Add(reply);
            Console.WriteLine("event=request operation=senden status=000 protokollnummer=" + protocol + " dateiName=" + fileName + " bytes=" + attachment.Body.Length + " reply=" + reply.Protocol + ".");

            return ServiceReply.Xml(Program.Envelope("senden", ServiceReply.StatusXml("000", "OK")
                + "<protokollnummer>" + protocol.ToString(CultureInfo.InvariantCulture) + "</protokollnummer>"
                + "<dateiId>D-" + protocol.ToString(CultureInfo.InvariantCulture) + "</dateiId>"
                + "<torvozaZeitstempel>" + stamp + "</torvozaZeitstempel>"));
        }

        private ServiceReply List()
        {
            // Files dropped into the inbox since the last call get their protocol numbers now.
            foreach (string path in Directory.GetFiles(InboxDirectory).OrderBy(p => p, StringComparer.Ordinal))
            {
                if (!inboxReplies.ContainsKey(path))
                {
                    Reply reply = new Reply { Protocol = nextProtocol++, FileName = Path.GetFileName(path), Path = path };
                    inboxReplies.Add(path, reply);
                    replies.Add(reply);
                }
            }

            StringBuilder entries = new StringBuilder();
            foreach (Reply reply in replies.Where(r => File.Exists(r.Path)))
            {
                entries.Append("<ruecksendungen><protokollnummer>" + reply.Protocol.ToString(CultureInfo.InvariantCulture)
                    + "</protokollnummer><dateiName>" + Program.Escape(reply.FileName) + "</dateiName></ruecksendungen>");
            }

            Console.WriteLine("event=request operation=ruecksendungenAuflisten status=000 count=" + replies.Count(r => File.Exists(r.Path)) + ".");
            return ServiceReply.Xml(Program.Envelope("ruecksendungenAuflisten", ServiceReply.StatusXml("000", "OK") + entries));
        }

        private ServiceReply Receive(string protocolText)
        {
            Reply reply = replies.FirstOrDefault(r => r.Protocol.ToString(CultureInfo.InvariantCulture) == protocolText.Trim() && File.Exists(r.Path));
            if (reply == null)
            {
                Console.WriteLine("event=request operation=empfangen status=406 protokollnummer=" + protocolText + ".");
                return ServiceReply.Status("empfangen", "406", "Datei mit Protokollnummer nicht vorhanden.");
            }

            byte[] content = File.ReadAllBytes(reply.Path);
            string boundary = "MIMEBoundary_" + Guid.NewGuid().ToString("N");
            string fileCid = "datei-" + reply.Protocol.ToString(CultureInfo.InvariantCulture) + "@torvoza-standin";
            string fileType = Path.GetExtension(reply.FileName).TrimStart('.').ToUpperInvariant();
            string envelope = Program.Envelope("empfangen", ServiceReply.StatusXml("000", "OK")
                + "<protokollnummer>" + reply.Protocol.ToString(CultureInfo.InvariantCulture) + "</protokollnummer>"
                + "<datei><id>F-" + reply.Protocol.ToString(CultureInfo.InvariantCulture) + "</id><name>" + Program.Escape(reply.FileName) + "</name>"
                + "<dateiTyp>" + Program.Escape(fileType) + "</dateiTyp><md5>" + Program.Hex(Program.Md5Of(content)) + "</md5>"
                + "<inhalt><xop:Include xmlns:xop=\"http://www.w3.org/2004/08/xop/include\" href=\"cid:" + fileCid + "\"/></inhalt></datei>");
            string head = "--" + boundary + "\r\n"
                + "Content-Type: application/xop+xml; charset=UTF-8; type=\"text/xml\"\r\n"
                + "Content-Transfer-Encoding: binary\r\n"
                + "Content-ID: <root.message@torvoza-standin>\r\n\r\n"
                + envelope + "\r\n"
                + "--" + boundary + "\r\n"
                + "Content-Type: application/octet-stream\r\n"
                + "Content-Transfer-Encoding: binary\r\n"
                + "Content-ID: <" + fileCid + ">\r\n"
                + "Content-Disposition: attachment; name=\"" + reply.FileName.Replace("\"", "") + "\"; filename=\"" + reply.FileName.Replace("\"", "") + "\"\r\n\r\n";
            byte[] body = Encoding.UTF8.GetBytes(head).Concat(content).Concat(Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n")).ToArray();
            Console.WriteLine("event=request operation=empfangen status=000 protokollnummer=" + reply.Protocol + " dateiName=" + reply.FileName + " bytes=" + content.Length + ".");
            return new ServiceReply
            {
                HttpStatus = 200,
                ContentType = "multipart/related; type=\"application/xop+xml\"; boundary=\"" + boundary + "\"; start=\"<root.message@torvoza-standin>\"; start-info=\"text/xml\"",
                Body = body
            };
        }

        private static string Text(XmlElement scope, string localName)
        {
            XmlNode node = scope.SelectSingleNode(".//*[local-name()='" + localName + "']");
            return node == null ? string.Empty : node.InnerText.Trim();
        }

        /// <summary>Reads a parameter of a header value such as boundary="x" or filename="y".</summary>
        internal static string Parameter(string headerValue, string name)
        {
            foreach (string piece in (headerValue ?? string.Empty).Split(';'))
            {
                int equals = piece.IndexOf('=');
                if (equals > 0 && string.Equals(piece.Substring(0, equals).Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return piece.Substring(equals + 1).Trim().Trim('"');
                }
            }

            return string.Empty;
        }
    }

    internal sealed class MimePart
    {
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public byte[] Body { get; set; }

        public string ContentId { get { return Header("content-id").Trim('<', '>'); } }

        public string Header(string name)
        {
            string value;
            return headers.TryGetValue(name, out value) ? value : string.Empty;
        }

        /// <summary>Splits a multipart body at its delimiter lines; the CRLF before a delimiter belongs to it.</summary>
        public static List<MimePart> Split(byte[] body, string boundary)
        {
            if (boundary.Length == 0)
            {
                throw new InvalidDataException("multipart/related without boundary");
            }

            byte[] delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
            List<MimePart> parts = new List<MimePart>();
            int position = StartsWith(body, 0, delimiter, 2) ? 0 : IndexOf(body, delimiter, 0) + 2;
            if (position < 2 && !StartsWith(body, 0, delimiter, 2))
            {
                throw new InvalidDataException("no opening delimiter");
            }

            position += delimiter.Length - 2;
            while (true)
            {
                if (position + 1 < body.Length && body[position] == '-' && body[position + 1] == '-')
                {
                    return parts;
                }

                int headerStart = IndexOf(body, Encoding.ASCII.GetBytes("\r\n"), position) + 2;
                int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), headerStart - 2);
                int next = headerEnd < 0 ? -1 : IndexOf(body, delimiter, headerEnd + 4);
                if (headerStart < 2 || next < 0)
                {
                    throw new InvalidDataException("unterminated MIME part");
                }

                MimePart part = new MimePart();
                foreach (string line in Encoding.UTF8.GetString(body, headerStart, headerEnd - headerStart).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0)
                    {
                        part.headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }
                }

                part.Body = new byte[next - headerEnd - 4];
                Buffer.BlockCopy(body, headerEnd + 4, part.Body, 0, part.Body.Length);
                if (string.Equals(part.Header("content-transfer-encoding"), "base64", StringComparison.OrdinalIgnoreCase))
                {
                    part.Body = Convert.FromBase64String(Encoding.ASCII.GetString(part.Body));
                }

                parts.Add(part);
                position = next + delimiter.Length;
            }
        }

        private static bool StartsWith(byte[] data, int offset, byte[] pattern, int patternOffset)
        {
            if (data.Length - offset < pattern.Length - patternOffset)
            {
                return false;
            }

            for (int i = patternOffset; i < pattern.Length; i++)
            {
                if (data[offset + i - patternOffset] != pattern[i])
                {
                    return false;
                }
            }

            return true;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            for (int i = Math.Max(start, 0); i <= data.Length - pattern.Length; i++)
            {
                if (StartsWith(data, i, pattern, 0))
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
