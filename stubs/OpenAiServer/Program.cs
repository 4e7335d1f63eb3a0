// Stands in for the OpenAI chat-completions service: a small local HTTP server for running and
// testing wsp_Ut14_ChatGPT without the real service (set OPENAI_BASE_URL=http://127.0.0.1:<port>/v1).
// POST /v1/chat/completions answers with the line, word and character counts of the last user
// message and the count, minimum, maximum and mean of the numbers in it.
// Usage: OpenAiServer.exe <port> <api key>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OpenAiServer
{
    /// <summary>
    /// Answers one request at a time: Answer checks the method, path, bearer key and body and
    /// builds the reply, Reply writes it as JSON, and any exception becomes a 500 with an error
    /// body.
    /// </summary>
    internal static class Program
    {
        private static readonly Regex NumberPattern =
            new Regex(@"[-+]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][-+]?\d+)?", RegexOptions.Compiled);

        private static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out int port) || port <= 0 || port > 65535)
            {
                Console.Error.WriteLine("usage: OpenAiServer.exe <port> <api key>");
                return 2;
            }
            string apiKey = args[1];
            string prefix = $"http://127.0.0.1:{port}/";

            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("listening on " + prefix);
            Console.Out.Flush();

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    (int status, JObject body) = Answer(context.Request, apiKey);
                    Reply(context.Response, status, body);
                }
                catch (Exception ex)
                {
                    try { Reply(context.Response, 500, Error(ex.Message)); } catch { }
                }
            }
        }

        private static (int, JObject) Answer(HttpListenerRequest request, string apiKey)
        {
            if (request.HttpMethod != "POST" || request.Url.AbsolutePath.TrimEnd('/') != "/v1/chat/completions")
                return (404, Error($"Unknown request: {request.HttpMethod} {request.Url.AbsolutePath}"));
            if (request.Headers["Authorization"] != "Bearer " + apiKey)
                return (401, Error("Incorrect API key provided."));

            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();

            JObject json = null;
            try { json = JObject.Parse(body); } catch (JsonException) { }
            if (json == null || !(json["messages"] is JArray messages))
                return (400, Error("The request body must be JSON with a 'messages' list."));

            string userText = null;
            foreach (JToken message in messages)
            {
                if (message is JObject m && ((m["role"] as JValue)?.Value as string) == "user" && (m["content"] as JValue)?.Value is string text)
                    userText = text;
            }
            if (userText == null)
                return (400, Error("The 'messages' list has no user message with text content."));

            string content = Describe(userText);
            JToken maxTokens = json["max_tokens"];
            // Unlike the real service, which counts model tokens, max_tokens here stands for four
            // characters each, so a max_tokens of 3 cuts the reply to 12 characters with
            // finish_reason length.
            long limit = maxTokens?.Type == JTokenType.Integer ? Math.Max(0, (long)maxTokens * 4) : long.MaxValue;
            bool cut = content.Length > limit;
            if (cut)
                content = content.Substring(0, (int)limit);

            var choice = new JObject
            {
                ["index"] = 0,
                ["message"] = new JObject { ["role"] = "assistant", ["content"] = content },
                ["finish_reason"] = cut ? "length" : "stop"
            };
            // The real service also returns fields such as id, model and usage; this stub gives
            // only object and choices.
            return (200, new JObject { ["object"] = "chat.completion", ["choices"] = new JArray(choice) });
        }

        // The assistant's answer: one "name: value" line per statistic, joined with "\n".
        private static string Describe(string text)
        {
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            int lineCount = text.Length == 0 ? 0 : (text.EndsWith("\n") ? lines.Length - 1 : lines.Length);
            int wordCount = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;

            var numbers = new List<double>();
            foreach (Match match in NumberPattern.Matches(text))
            {
                if (double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                    numbers.Add(number);
            }

            bool any = numbers.Count > 0;
            return $"lines: {lineCount}\n" +
                   $"words: {wordCount}\n" +
                   $"characters: {text.Length}\n" +
                   $"numbers: {numbers.Count}\n" +
                   $"min: {(any ? Format(numbers.Min()) : "n/a")}\n" +
                   $"max: {(any ? Format(numbers.Max()) : "n/a")}\n" +
                   $"mean: {(any ? Format(numbers.Average()) : "n/a")}";
        }

        private static string Format(double value) => value.ToString("R", CultureInfo.InvariantCulture);

        private static JObject Error(string message) =>
            new JObject { ["error"] = new JObject { ["message"] = message } };

        private static void Reply(HttpListenerResponse response, int status, JObject body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
            response.OutputStream.Close();
        }
    }
}
