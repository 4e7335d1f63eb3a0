/*
 * A Grasshopper component that sends a local .txt, .csv or .json file to the OpenAI chat
 * completions endpoint as one user message. It saves the reply, with a rough token estimate, to a
 * text file and outputs the reply, the saved path and a status text. SolveInstance runs only when
 * `run` changes from false to true; the `_last*` fields cache the latest result so later solves
 * with `run` still true replay it without another request. LoadApiKey and ReadSupportedFile report
 * failure as null or as "Error:"/"Unsupported" strings that SolveInstance checks.
 * SendChatCompletion throws instead, and SolveInstance's catch passes that to SetError.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;

namespace BravoNex.Components._1_Utils
{
    public sealed class wsp_Ut14_ChatGPT : GH_Component
    {
        private const string NAME   = "wsp_Ut14_ChatGPT";
        private const string NICK   = "ChatGPT_Gh";
        private const string CAT    = "BravoNex";
        private const string SUBCAT = "1_Utils";
        /// <summary>
        /// Built once in the constructor and put back into Message on every solve, because
        /// SolveInstance and SetError replace Message with "done" or "ERR".
        /// </summary>
        private readonly string _versionTag;

        /// <summary>
        /// Edge flag for the run toggle: it becomes true when a send starts and false only when a
        /// solve sees run as false. The three fields below hold what is replayed while it stays
        /// true.
        /// </summary>
        private bool _lastRun = false;
        private string _lastResponse = string.Empty;
        private string _lastResponsePath = string.Empty;
        private string _lastInfo = string.Empty;

        public wsp_Ut14_ChatGPT()
            : base(NAME, NICK,
                "Accesses ChatGPT through the OpenAI API to analyze a text, CSV, or JSON file.",
                CAT, SUBCAT)
        {
            var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            _versionTag = ver != null ? $"v{ver.Major}.{ver.Minor}.{ver.Build}" : "v1.0.5";
            Message = _versionTag;
        }

        public override Guid ComponentGuid => new Guid("23E39E21-9CCF-4284-8C76-721328E90808");

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                try
                {
                    using var s = System.Reflection.Assembly
                          .GetExecutingAssembly()
                          .GetManifestResourceStream(
                              "BravoNex.Resources.Icons.wsp_Ut08_ChatGPT v1.png");

                    // The outer Bitmap copies the image so it no longer depends on the resource
                    // stream, which the using disposes on return.
                    return s != null ? new System.Drawing.Bitmap(new System.Drawing.Bitmap(s)) : null;
                }
                catch { }
                // A missing resource or any load failure leaves the component with no icon.
                return null;
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("API_path", "API_path", "Path to a text file containing the OpenAI API key.", GH_ParamAccess.item);
            pManager.AddTextParameter("input_file_path", "input_file", "Path to a .txt, .csv, or .json file to analyze.", GH_ParamAccess.item);
            pManager.AddTextParameter("out_file_path", "out_path", "Optional output folder for the response text file. If empty, uses ./chatgpt_responses.", GH_ParamAccess.item);
            pManager.AddTextParameter("out_file_name", "out_name", "Optional response file name. If empty, a timestamped name is generated.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("model", "model", "Model selector: 1=gpt-4o-mini, 2=gpt-4o.", GH_ParamAccess.item, 1);
            pManager.AddIntegerParameter("max_tokens", "max", "Maximum response tokens. Default 200, capped at 1000.", GH_ParamAccess.item, 200);
            pManager.AddBooleanParameter("run", "run", "Send once when toggled from false to true.", GH_ParamAccess.item, false);

            // Every input is optional so solving goes ahead when an input is unwired; the local
            // defaults in SolveInstance and the registered defaults then apply.
            for (int i = 0; i < pManager.ParamCount; i++)
                pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("response", "response", "ChatGPT response text plus estimated token use.", GH_ParamAccess.item);
            pManager.AddTextParameter("resp_file_path", "resp_file", "Path to the saved response text file.", GH_ParamAccess.item);
            pManager.AddTextParameter("info", "info", "Status and diagnostics.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string apiPath = string.Empty;
            string inputFilePath = string.Empty;
            string outPath = string.Empty;
            string outName = string.Empty;
            int modelSelector = 1;
            int maxTokens = 200;
            bool run = false;

            // The GetData results are ignored; an input with no data leaves its local at the
            // initial value.
            DA.GetData(0, ref apiPath);
            DA.GetData(1, ref inputFilePath);
            DA.GetData(2, ref outPath);
            DA.GetData(3, ref outName);
            DA.GetData(4, ref modelSelector);
            DA.GetData(5, ref maxTokens);
            DA.GetData(6, ref run);

            Message = _versionTag;

            // Resetting _lastRun here is what arms the next false-to-true toggle.
            if (!run)
            {
                _lastRun = false;
                DA.SetData(0, "Waiting for 'run' input...");
                DA.SetData(1, string.Empty);
                DA.SetData(2, "Idle.");
                return;
            }

            // A request was already made for this toggle, so the cached output is replayed. This
            // includes an error cached by SetError.
            if (_lastRun)
            {
                DA.SetData(0, _lastResponse);
                DA.SetData(1, _lastResponsePath);
                DA.SetData(2, _lastInfo);
                return;
            }

            // Set before any work, so a failed attempt still uses up this toggle; the user must
            // switch run to false and back to retry.
            _lastRun = true;
            _lastResponse = string.Empty;
            _lastResponsePath = string.Empty;
            _lastInfo = string.Empty;

            string apiKey = LoadApiKey(apiPath);
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                SetError(DA, "API Key Error. Check API_path.");
                return;
            }

            // The result is either the file text or a status message, and the two are told apart
            // only by these prefixes.
            string dataContent = ReadSupportedFile(inputFilePath);
            if (dataContent.StartsWith("Error:", StringComparison.OrdinalIgnoreCase) ||
                dataContent.StartsWith("Unsupported", StringComparison.OrdinalIgnoreCase))
            {
                SetError(DA, dataContent);
                return;
            }

            // Any selector other than 2, including 0 or negative values, selects gpt-4o-mini.
            string modelName = modelSelector == 2 ? "gpt-4o" : "gpt-4o-mini";

            // For example, 0 or -5 becomes 200, and 1500 becomes 1000 with a warning.
            if (maxTokens <= 0)
                maxTokens = 200;

            if (maxTokens > 1000)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "max_tokens was above 1000. It has been capped at 1000.");
                maxTokens = 1000;
            }

            // The default folder is relative to the process's current directory.
            if (string.IsNullOrWhiteSpace(outPath))
                outPath = Path.Combine(Environment.CurrentDirectory, "chatgpt_responses");

            try
            {
                // The fixed prefix is part of the prompt, so it is counted in the input estimate.
                string prompt = "Analyze this data:\n" + dataContent;
                int inputTokens = EstimateTokens(prompt);

                string actualResponse = SendChatCompletion(apiKey, modelName, prompt, maxTokens);
                int outputTokens = EstimateTokens(actualResponse);
                int totalTokens = inputTokens + outputTokens;

                // The estimate footer becomes part of the output and of the saved file.
                _lastResponse = actualResponse +
                    $"\n\n---\nEstimated Tokens Used: {totalTokens} (Input: {inputTokens}, Output: {outputTokens})";

                _lastResponsePath = SaveResponseToFile(_lastResponse, outPath, outName);

                _lastInfo =
                    $"{NAME}  {_versionTag}\n" +
                    $"model       : {modelName}\n" +
                    $"max_tokens  : {maxTokens}\n" +
                    $"input_file  : {inputFilePath}\n" +
                    $"output_file : {_lastResponsePath}\n" +
                    $"tokens est. : {totalTokens}";

                DA.SetData(0, _lastResponse);
                DA.SetData(1, _lastResponsePath);
                DA.SetData(2, _lastInfo);
                Message = "done";
            }
            catch (Exception ex)
            {
                SetError(DA, "Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Stores the message in all cached fields so that later solves with run still true keep
        /// showing the error.
        /// </summary>
        private void SetError(IGH_DataAccess DA, string message)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, message);
            _lastResponse = message;
            _lastResponsePath = string.Empty;
            _lastInfo = message;
            DA.SetData(0, _lastResponse);
            DA.SetData(1, _lastResponsePath);
            DA.SetData(2, _lastInfo);
            Message = "ERR";
        }

        /// <summary>
        /// Returns null for an empty path, a missing file or a read failure. Trim removes a
        /// trailing newline from the key file; a whitespace-only file yields an empty string, which
        /// SolveInstance also rejects.
        /// </summary>
        private static string LoadApiKey(string apiPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(apiPath) || !File.Exists(apiPath))
                    return null;

                return File.ReadAllText(apiPath, Encoding.UTF8).Trim();
            }
            catch
            {
                return null;
            }
        }

        private static string ReadSupportedFile(string filePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath))
                    return "Error: No file selected.";

                if (!File.Exists(filePath))
                    return "Error: File not found - " + filePath;

                // Lower-casing lets ".CSV" pass. A path with no extension gives an empty ext and
                // the "Unsupported file type: " message.
                string ext = Path.GetExtension(filePath)?.ToLowerInvariant();
                if (ext != ".txt" && ext != ".csv" && ext != ".json")
                    return "Unsupported file type: " + ext;

                return File.ReadAllText(filePath, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                return "Error: Cannot read file - " + ex.Message;
            }
        }

        private static string SendChatCompletion(string apiKey, string model, string prompt, int maxTokens)
        {
            // The OR adds TLS 1.2 to the process-wide enabled protocols without removing the
            // others.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            // Newtonsoft serializes the anonymous object with its property names as the JSON keys
            // model, messages and max_tokens.
            var body = new
            {
                model = model,
                messages = new object[]
                {
                    new { role = "user", content = prompt }
                },
                max_tokens = maxTokens
            };

            string jsonBody = Newtonsoft.Json.JsonConvert.SerializeObject(body);

            // OPENAI_BASE_URL, when set, replaces the default base. Trailing slashes are trimmed
            // so the path joins with exactly one slash.
            var request = (HttpWebRequest)WebRequest.Create((Environment.GetEnvironmentVariable("OPENAI_BASE_URL") ?? "https://api.openai.com/v1").TrimEnd('/') + "/chat/completions");
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Headers["Authorization"] = "Bearer " + apiKey;

            byte[] data = Encoding.UTF8.GetBytes(jsonBody);
            // The body is written before GetResponse, which then sends the request and waits for
            // the reply.
            using (var stream = request.GetRequestStream())
                stream.Write(data, 0, data.Length);

            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    string resultJson = reader.ReadToEnd();
                    var jObj = Newtonsoft.Json.Linq.JObject.Parse(resultJson);

                    // Takes the first choice's message content. A missing key yields an empty
                    // string, while JObject.Parse throws on non-JSON text, and that reaches the
                    // catch in SolveInstance.
                    return jObj["choices"]?[0]?["message"]?["content"]?.ToString() ?? string.Empty;
                }
            }
            catch (WebException ex)
            {
                // Error status codes raise WebException. When the server sent a body, that body
                // replaces ex.Message, so the API's own error text appears after "Error: " in the
                // outputs.
                string errorText = ex.Message;

                if (ex.Response != null)
                {
                    using (var reader = new StreamReader(ex.Response.GetResponseStream()))
                        errorText = reader.ReadToEnd();
                }

                throw new InvalidOperationException(errorText);
            }
        }

        private static string SaveResponseToFile(string responseText, string outPath, string outName)
        {
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(outPath);

            if (string.IsNullOrWhiteSpace(outName))
            {
                // The generated name is "chatgpt_response_" plus local time as yyyyMMdd_HHmmss.
                outName = "chatgpt_response_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";
            }
            else if (!outName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            {
                // For example, "report" becomes "report.txt", while "report.TXT" is kept as given.
                outName = outName + ".txt";
            }

            string filePath = Path.Combine(outPath, outName);
            // WriteAllText replaces any existing file with the same name.
            File.WriteAllText(filePath, responseText ?? string.Empty, Encoding.UTF8);
            return filePath;
        }

        /// <summary>
        /// Rough estimate of about four characters per token: 10 characters give ceil(2.5) = 3, any
        /// 1 to 4 characters give 1, and null or empty gives 0.
        /// </summary>
        private static int EstimateTokens(string text)
        {
            if (string.IsNullOrEmpty(text))
                return 0;

            return Math.Max(1, (int)Math.Ceiling(text.Length / 4.0));
        }
    }
}
