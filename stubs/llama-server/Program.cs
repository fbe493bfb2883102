/*
 * STAND-IN for llama.cpp's llama-server program: no language model runs here. It takes the same
 * command line the real server is started with (--model, --ctx-size, --threads, --host, --port,
 * --jinja), "loads" the model file (it must exist, else it exits with code 1 as the real server
 * does), and serves on the given loopback address the endpoints the app calls: GET /health (503
 * while loading, then 200), POST /apply-template, /tokenize and /completion. Tokens are the word
 * and punctuation runs of the text. Every answer is computed from the prompt: meeting notes under
 * the headings the prompt requests, built from the turns of the source material and citing each
 * by the turn ID ([T1]) that heads it; a file summary made of the file's first words; a
 * translation that is the current turn's text marked with the target language code. It exits by
 * itself after a minute without requests.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LlamaServerStandIn;

internal static class Program
{
    private static readonly TimeSpan IdleLimit = TimeSpan.FromMinutes(1);
    private static readonly Regex Token = new(@"\w+|[^\w\s]", RegexOptions.CultureInvariant);
    private static readonly Regex Block = new(@"<\|im_start\|>(?<role>[\w-]+)\n(?<content>.*?)<\|im_end\|>\n", RegexOptions.Singleline | RegexOptions.CultureInvariant);
    private static readonly Regex Reference = new(@"\[(?:T\d+|[^\[\]\r\n|]+\|\s*\d{1,2}:\d{2}(?::\d{2})?)\]", RegexOptions.CultureInvariant);
    private static int contextTokens = 4096;
    private static volatile bool loaded;

    private static async Task<int> Main(string[] args)
    {
        string? model = null;
        string host = "127.0.0.1";
        int port = 8080;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            switch (args[i])
            {
                case "-m" or "--model": model = args[++i]; break;
                case "-c" or "--ctx-size": contextTokens = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--host": host = args[++i]; break;
                case "--port": port = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
            }
        }
        if (model is null || !File.Exists(model))
        {
            Console.Error.WriteLine($"llama-server stand-in: failed to load model '{model}'");
            return 1;
        }

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://{host}:{port}/");
        listener.Start();
        Console.Error.WriteLine($"llama-server stand-in: listening on http://{host}:{port}");
        // Reading the file stands for loading the weights; /health answers 503 until it is done.
        _ = Task.Run(async () => { await File.ReadAllBytesAsync(model); loaded = true; });

        Task<HttpListenerContext> next = listener.GetContextAsync();
        while (await Task.WhenAny(next, Task.Delay(IdleLimit)) == next)
        {
            HttpListenerContext context = await next;
            next = listener.GetContextAsync();
            _ = Task.Run(() => HandleAsync(context));
        }
        return 0;
    }

    private static async Task HandleAsync(HttpListenerContext context)
    {
        int status = 200;
        JsonNode answer;
        try
        {
            string path = context.Request.Url!.AbsolutePath;
            JsonNode? body = context.Request.HttpMethod == "POST"
                ? await JsonNode.ParseAsync(context.Request.InputStream)
                : null;
            (status, answer) = path switch
            {
                "/health" => loaded
                    ? (200, new JsonObject { ["status"] = "ok" })
                    : (503, Error(503, "Loading model", "unavailable_error")),
                "/apply-template" => (200, new JsonObject { ["prompt"] = ApplyTemplate(body!) }),
                "/tokenize" => (200, new JsonObject { ["tokens"] = Tokenize((string)body!["content"]!, (bool?)body["add_special"] ?? false) }),
                "/completion" => Complete((string)body!["prompt"]!, (int?)body["n_predict"] ?? -1),
                _ => (404, Error(404, "File Not Found", "not_found_error")),
            };
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or NullReferenceException or FormatException)
        {
            (status, answer) = (400, Error(400, error.Message, "invalid_request_error"));
        }
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        byte[] bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    private static JsonObject Error(int code, string message, string type) =>
        new() { ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["type"] = type } };

    /// <summary>
    /// A ChatML-style template. Template arguments are rendered as a leading block, the way a
    /// Jinja template reads them as variables, and the prompt ends with an open assistant turn.
    /// </summary>
    private static string ApplyTemplate(JsonNode body)
    {
        var prompt = new StringBuilder();
        if (body["chat_template_kwargs"] is JsonObject arguments && arguments.Count > 0)
        {
            prompt.Append("<|im_start|>template-arguments\n").Append(arguments.ToJsonString()).Append("<|im_end|>\n");
        }
        foreach (JsonNode? message in body["messages"]!.AsArray())
        {
            prompt.Append("<|im_start|>").Append((string)message!["role"]!).Append('\n')
                .Append((string)message["content"]!).Append("<|im_end|>\n");
        }
        return prompt.Append("<|im_start|>assistant\n").ToString();
    }

    private static JsonArray Tokenize(string text, bool addSpecial)
    {
        var tokens = new JsonArray();
        if (addSpecial)
        {
            tokens.Add(1);
        }
        foreach (Match match in Token.Matches(text))
        {
            // A stable id from the token's characters, above the special ids.
            tokens.Add(100 + (int)((uint)match.Value.Aggregate(17, (hash, character) => hash * 31 + character) % 150_000));
        }
        return tokens;
    }

    private static (int, JsonNode) Complete(string prompt, int predict)
    {
        int evaluated = Token.Matches(prompt).Count + 1;
        if (evaluated > contextTokens)
        {
            return (400, Error(400, $"the request exceeds the available context size ({evaluated} > {contextTokens} tokens)", "exceed_context_size_error"));
        }
        var blocks = Block.Matches(prompt).Select(match => (Role: match.Groups["role"].Value, Content: match.Groups["content"].Value)).ToList();
        string system = blocks.LastOrDefault(block => block.Role == "system").Content ?? "";
        string user = blocks.LastOrDefault(block => block.Role == "user").Content ?? "";
        JsonNode? arguments = blocks.Where(block => block.Role == "template-arguments").Select(block => JsonNode.Parse(block.Content)).FirstOrDefault();
        string content = Answer(system, user, arguments);

        // Generation stops after n_predict tokens, as the real server's "limit" stop does.
        var tokens = Token.Matches(content);
        bool limited = predict >= 0 && tokens.Count > predict;
        if (limited)
        {
            content = predict == 0 ? "" : content[..(tokens[predict - 1].Index + tokens[predict - 1].Length)];
        }
        return (200, new JsonObject
        {
            ["content"] = content,
            ["tokens_evaluated"] = evaluated,
            ["stop_type"] = limited ? "limit" : "eos",
        });
    }

    private static string Answer(string system, string user, JsonNode? arguments)
    {
        // Chat-template translation: the language codes arrive as template arguments.
        if (arguments?["target_lang_code"] is JsonNode target)
        {
            return $"[{(string)target!}] {user.Trim()}";
        }
        JsonObject? envelope = null;
        try
        {
            envelope = JsonNode.Parse(user) as JsonObject;
        }
        catch (JsonException)
        {
            // Plain text.
        }
        // Instruction translation: the target is described as "Name (code)".
        if (envelope?["current_turn"] is JsonNode current)
        {
            string language = (string?)envelope["target_language"] ?? "";
            Match code = Regex.Match(language, @"\(([A-Za-z-]+)\)\s*$");
            return $"[{(code.Success ? code.Groups[1].Value : language)}] {(string)current!}";
        }
        string source = (string?)envelope?["source_material"] ?? user;
        Match headings = Regex.Match(system, @"under these headings: ([^.]+)\.");
        return headings.Success
            ? Notes(headings.Groups[1].Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries), source)
            : string.Join(' ', Regex.Matches(source, @"\S+").Take(12).Select(word => word.Value));
    }

    /// <summary>
    /// Notes under the requested headings. Lines already under one of those headings (earlier
    /// notes being combined) stay under it; other lines are speech, cited with the turn ID that
    /// heads them (a header without an ID gives no citation): their first sentence goes to the
    /// first heading, questions to the question heading (with a suggestion under the follow-up
    /// heading), and sentences that decide or commit to the decision and action headings.
    /// </summary>
    private static string Notes(string[] headings, string source)
    {
        var sections = headings.ToDictionary(heading => heading, _ => new List<string>());
        string? Heading(string word) => headings.FirstOrDefault(heading => heading.Contains(word, StringComparison.OrdinalIgnoreCase));
        string? current = null;
        string cite = "";
        foreach (string raw in source.Split('\n'))
        {
            string line = raw.Trim();
            string? named = headings.FirstOrDefault(heading => line.TrimStart('#', ' ').Equals(heading, StringComparison.OrdinalIgnoreCase));
            if (line.StartsWith('#') && named is not null)
            {
                current = named;
                continue;
            }
            if (line.Length > 0 && Reference.Replace(line, "").Trim().Length == 0)
            {
                (cite, current) = (Reference.Matches(line).Select(header => header.Value).FirstOrDefault(header => header.StartsWith("[T")) ?? "", null);
                continue;
            }
            line = line.TrimStart('-', '*', ' ');
            if (line.Length == 0 || line.StartsWith("None stated", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (current is not null)
            {
                sections[current].Add(line);
                continue;
            }
            string[] sentences = Regex.Split(line, @"(?<=[.!?])\s+").Where(sentence => sentence.Length > 0).ToArray();
            for (int i = 0; i < sentences.Length; i++)
            {
                string cited = Reference.IsMatch(sentences[i]) ? sentences[i] : $"{sentences[i]} {cite}".TrimEnd();
                if (i == 0)
                {
                    sections[headings[0]].Add(cited);
                }
                if (sentences[i].EndsWith('?') && Heading("question") is { } questions)
                {
                    sections[questions].Add(cited);
                    if (Heading("follow") is { } followUps)
                    {
                        sections[followUps].Add("Suggestion: settle " + cited);
                    }
                }
                else if (Regex.IsMatch(sentences[i], @"\b(decided|decide|decision)\b", RegexOptions.IgnoreCase) && Heading("decision") is { } decisions)
                {
                    sections[decisions].Add(cited);
                }
                else if (Regex.IsMatch(sentences[i], @"\b(will|agreed)\b", RegexOptions.IgnoreCase) && Heading("action") is { } actions)
                {
                    sections[actions].Add(cited);
                }
            }
        }
        return string.Join("\n\n", headings.Select(heading =>
            $"## {heading}\n\n" + (sections[heading].Count == 0 ? "- None stated" : string.Join('\n', sections[heading].Distinct().Select(item => "- " + item)))));
    }
}
