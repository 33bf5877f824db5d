/*
 * Serves one update manifest from a local HttpListener and points UpdateManifestUrl at it. It then
 * runs "update --check" with console output captured. The manifest lines are key=value pairs whose
 * signature is not one the program accepts. The test expects a failure exit code, the reason
 * not-authentic, no available version printed, and a Failure report.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BrataDex.Cli;
using BrataDex.Configuration;
using BrataDex.Credentials;
using BrataDex.Logging;
using BrataDex.Status;
using Xunit;

namespace BrataDex.Tests
{
    /// <summary>Job 18: the update refuses a manifest that no embedded key signed.</summary>
    public class UpdateTests
    {
        [Fact]
        public void AManifestWithoutTheMakersSignatureIsRefusedAsNotAuthentic()
        {
            string folder = Path.Combine(Path.GetTempPath(), "bratadex-update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Binds port 0 to find a free loopback port, then releases it for the HttpListener.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The sha256 is 64 "a" characters and the signature is 384 zero bytes in Base64. The
            // asserts require the check to reject the manifest.
            string manifest = "format=1\nproduct=bratadex\nversion=99.0.0\nfile=bratadex.exe\nsize=10\nsha256="
                + new string('a', 64) + "\nminNetRelease=0\nsignature=" + Convert.ToBase64String(new byte[384]) + "\n";
            HttpListener server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            // Answers exactly one request with the manifest text, then closes the response.
            Thread serving = new Thread(() =>
            {
                HttpListenerContext request = server.GetContext();
                byte[] body = Encoding.ASCII.GetBytes(manifest);
                request.Response.ContentLength64 = body.Length;
                request.Response.OutputStream.Write(body, 0, body.Length);
                request.Response.Close();
            });
            serving.Start();
            File.WriteAllText(Path.Combine(folder, "main.config"), "<configuration><appSettings><add key=\"UpdateManifestUrl\" value=\"http://127.0.0.1:"
                + port + "/feed/bratadex-update.txt\"/></appSettings></configuration>");
            // Only the main config is written; the shared and user config files are not created in
            // this test.
            SettingsStore settings = SettingsStore.Load(Path.Combine(folder, "main.config"), Path.Combine(folder, "s.config"), Path.Combine(folder, "u.config"));
            CommandContext context = new CommandContext(settings, new CredentialStore(settings), new Logger(Path.Combine(folder, "run.log")), "t");
            ICommand command = new CommandRegistry().Resolve("update");
            command.Bind(RawArguments.Parse(new[] { "update", "--check" }));
            StringWriter output = new StringWriter();
            TextWriter original = Console.Out;
            Console.SetOut(output);
            int exitCode;
            try
            {
                exitCode = command.Execute(context);
            }
            finally
            {
                Console.SetOut(original);
                // Waits at most five seconds for the serving thread, so the test cannot hang when
                // no request arrives.
                serving.Join(5000);
                server.Close();
            }

            Assert.Equal(ExitCodes.Failure, exitCode);
            Assert.Contains("update.reason=not-authentic", output.ToString());
            // A manifest that is not authentic must not reveal a version.
            Assert.DoesNotContain("update.availableVersion", output.ToString());
            Assert.Equal(ReportKind.Failure, context.Report.Kind);
        }
    }
}
