/*
 * Tests the chat component against a local chat-completions server process that each test starts
 * on a free loopback port, with the service base-URL variable pointing at it. It covers a CSV
 * analysed and saved, the result kept when the server stops while run stays true, a wrong key, and
 * input problems caught before any request. The constructor must succeed in starting the server
 * before a test runs, and Dispose stops it and removes the test folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BravoNex.Components._1_Utils;
using Grasshopper.Kernel;
using Xunit;
using static BravoNex.Tests.Host;

namespace BravoNex.Tests
{
    // Each test gets a fresh folder and its own local stand-in for the chat-completions service
    // (stubs/OpenAiServer) on a free loopback port, with OPENAI_BASE_URL pointing at it.
    public sealed class Ut14ChatGptTests : IDisposable
    {
        /// <summary>
        /// Passed to the server on its command line and written to the key file, so only a file
        /// holding this value is accepted.
        /// </summary>
        private const string Key = "sk-local-test-key";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder under the
        /// temp path.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "bravonex_ut14_" + Guid.NewGuid().ToString("N"));
        private readonly Process _server;

        public Ut14ChatGptTests()
        {
            string exe = Path.Combine(RepoRoot(), "stubs", "OpenAiServer", "bin", "Debug", "net48", "OpenAiServer.exe");
            // Binding to port 0 lets the OS choose a free port; the listener is stopped so the
            // server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // Runs the server under mono with the port and key as arguments; stdout is redirected
            // to read its readiness line.
            _server = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {port} {Key}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            });
            // Waits up to 30 s for a first line starting with "listening"; otherwise the process
            // is cleaned up and construction fails.
            Task<string> ready = _server.StandardOutput.ReadLineAsync();
            if (!ready.Wait(TimeSpan.FromSeconds(30)) || ready.Result?.StartsWith("listening") != true)
            {
                Dispose();
                throw new InvalidOperationException("The chat-completions stand-in did not start.");
            }
            // Set only after the server is ready, so the component's requests go to this port.
            Environment.SetEnvironmentVariable("OPENAI_BASE_URL", $"http://127.0.0.1:{port}/v1");
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            StopServer();
            _server.Dispose();
            // An IOException while deleting is ignored, so leftover files do not fail the test.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private void StopServer()
        {
            // InvalidOperationException is caught for a process that is no longer there to query
            // or kill.
            try { if (!_server.HasExited) { _server.Kill(); _server.WaitForExit(); } }
            catch (InvalidOperationException) { }
        }

        private static string RepoRoot()
        {
            // CodeBase, not Location: the runner may shadow-copy the assembly to a temp folder.
            var dir = new DirectoryInfo(Path.GetDirectoryName(new Uri(typeof(Ut14ChatGptTests).Assembly.CodeBase).LocalPath));
            // Walks up parent folders until the solution file appears, and throws at the
            // filesystem root.
            while (!File.Exists(Path.Combine(dir.FullName, "BravoNex.slnx")))
                dir = dir.Parent ?? throw new DirectoryNotFoundException("BravoNex.slnx not found above the test assembly.");
            return dir.FullName;
        }

        private string Write(string name, string text)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Responses go to a "responses" subfolder of the test folder, which the failure cases
        /// check is never created.
        /// </summary>
        private (string, object)[] Inputs(string keyFile, string dataFile, bool run) => new (string, object)[]
        {
            ("API_path", keyFile), ("input_file", dataFile), ("out_path", Path.Combine(_dir, "responses")), ("run", run)
        };

        [Fact]
        public void CsvIsAnalysedSavedAndKeptWhileRunStaysTrue()
        {
            // Prompt "Analyze this data:\nt,v\n1,-2.5\n2,4\n": 4 lines, 6 words, 19 + 4 + 7 + 4 = 34 characters,
            // numbers 1, -2.5, 2, 4 (mean 4.5 / 4 = 1.125). Tokens: ceil(34/4) = 9 in, ceil(72/4) = 18 out.
            const string expected =
                "lines: 4\nwords: 6\ncharacters: 34\nnumbers: 4\nmin: -2.5\nmax: 4\nmean: 1.125" +
                "\n\n---\nEstimated Tokens Used: 27 (Input: 9, Output: 18)";
            var c = new wsp_Ut14_ChatGPT();
            // The trailing newline in the key file must not break authentication.
            var doc = Solve(c, Inputs(Write("key.txt", Key + "\n"), Write("data.csv", "t,v\n1,-2.5\n2,4\n"), true));

            Assert.Empty(c.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            Assert.Equal(expected, Out1<string>(c, "response"));
            string saved = Out1<string>(c, "resp_file");
            Assert.Equal(Path.Combine(_dir, "responses"), Path.GetDirectoryName(saved));
            Assert.Equal(expected, File.ReadAllText(saved));

            // With the server gone, a re-solve with run still true must return the same response
            // and file path, so no new request is made.
            StopServer();
            doc.NewSolution(true);

            Assert.Empty(c.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            Assert.Equal(expected, Out1<string>(c, "response"));
            Assert.Equal(saved, Out1<string>(c, "resp_file"));
        }

        [Fact]
        public void WrongKeyGivesTheServiceMessage()
        {
            var c = new wsp_Ut14_ChatGPT();
            Solve(c, Inputs(Write("key.txt", "sk-wrong"), Write("data.csv", "a,b\n1,2\n"), true));

            Assert.Contains("Incorrect API key provided.", Out1<string>(c, "response"));
            Assert.Contains(c.RuntimeMessages(GH_RuntimeMessageLevel.Error), m => m.Contains("Incorrect API key provided."));
            // On a service error no file is written and resp_file is empty.
            Assert.Equal(string.Empty, Out1<string>(c, "resp_file"));
        }

        [Theory]
        [InlineData("data.xlsx", true, true, false, "Unsupported file type")]
        [InlineData("data.csv", false, true, false, "API Key Error")]
        [InlineData("data.csv", true, false, false, "Waiting for 'run' input...")]
        [InlineData("data.csv", true, true, true, "Error: Cannot read file")]
        public void InputProblemsStopBeforeTheService(string dataName, bool keyExists, bool run, bool locked, string expected)
        {
            string keyFile = keyExists ? Write("key.txt", Key) : Path.Combine(_dir, "missing_key.txt");
            string dataFile = Write(dataName, "a,b\n1,2\n");
            var c = new wsp_Ut14_ChatGPT();
            // FileShare.None makes the component's read fail; when not locked the using statement
            // gets null, which it accepts.
            using (locked ? File.Open(dataFile, FileMode.Open, FileAccess.Read, FileShare.None) : null)
                Solve(c, Inputs(keyFile, dataFile, run));

            Assert.StartsWith(expected, Out1<string>(c, "response"));
            var errors = c.RuntimeMessages(GH_RuntimeMessageLevel.Error);
            // When run is false the waiting text appears only in the response, never as an error.
            if (run) Assert.Contains(errors, m => m.StartsWith(expected));
            else Assert.Empty(errors);
            Assert.Equal(string.Empty, Out1<string>(c, "resp_file"));
            Assert.False(Directory.Exists(Path.Combine(_dir, "responses")));
        }
    }
}
