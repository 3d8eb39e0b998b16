// Stand-in for the vendor's server: the real server cannot be had here, so this small program
// answers the add-in's calls on 127.0.0.1 only. It serves the AI proxy (Messages API, plain and
// streamed), the usage summary, the mail archive and the newest build for the update check.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;

namespace VendorServer
{
    static class Program
    {
        static readonly HashSet<string> Keys = new HashSet<string>();
        static readonly ConcurrentDictionary<string, long> Used = new ConcurrentDictionary<string, long>();
        static string email, latestBuild, archiveUser, archivePassword;
        static long limit;

        static int Main(string[] args)
        {
            int port = 0;
            string archive = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string v = args[i + 1];
                switch (args[i])
                {
                    case "--port": port = int.Parse(v); break;
                    case "--mail-archive": archive = v; break;
                    case "--key": Keys.Add(v); break;
                    case "--archive-user": archiveUser = v; break;
                    case "--archive-password": archivePassword = v; break;
                    case "--email": email = v; break;
                    case "--limit": limit = long.Parse(v); break;
                    case "--latest-build": latestBuild = v; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            if (port <= 0 || Keys.Count == 0)
            {
                Console.Error.WriteLine("usage: VendorServer --port N --key K [--key K2] [--mail-archive DIR --archive-user U --archive-password P] [--email E] [--limit TOKENS] [--latest-build B]");
                return 2;
            }
            if (archive != null) Archive.Root = Path.GetFullPath(archive);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("VendorServer (stand-in) listening on http://127.0.0.1:" + port + "/");
            while (true)
            {
                var ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        static void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath, note = "";
            int status = 200;
            try
            {
                string key = ctx.Request.Headers["x-api-key"] ?? "";
                string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                // The newest build is public: the daily update check sends no licence key.
                if (path == "/api/plugin/latest")
                    status = Send(ctx, 200, new JObject { ["build"] = latestBuild });
                else if (!Keys.Contains(key))
                {
                    status = Send(ctx, 401, Detail(key == "" ? "Kein Lizenzschlüssel angegeben." : "Ungültiger Lizenzschlüssel."));
                    note = "key refused";
                }
                else if (path == "/api/claude/proxy" && ctx.Request.HttpMethod == "POST")
                    status = Proxy(ctx, key, JObject.Parse(body), out note);
                else if (path == "/api/usage/summary")
                {
                    long used = Used.TryGetValue(key, out var u) ? u : 0;
                    status = Send(ctx, 200, new JObject
                    {
                        ["used_tokens"] = used, ["limit"] = limit,
                        ["percent"] = limit > 0 ? (int)(used * 100 / limit) : 0, ["email"] = email
                    });
                }
                else if (path.StartsWith("/api/archive/") && ctx.Request.HttpMethod == "POST")
                {
                    var q = JObject.Parse(body);
                    if (archiveUser == null || Archive.Root == null)
                        status = Send(ctx, 401, Detail("Kein Mailarchiv eingerichtet."));
                    else if ((string)q["user"] != archiveUser || (string)q["password"] != archivePassword)
                        status = Send(ctx, 401, Detail("Benutzername oder Passwort für das Mailarchiv ist falsch."));
                    else
                    {
                        JObject r = Archive.Call(path.Substring("/api/archive/".Length), q);
                        status = r != null ? Send(ctx, 200, r) : Send(ctx, 404, Detail("Nachricht nicht im Archiv gefunden."));
                    }
                }
                else status = Send(ctx, 404, Detail("Unbekannter Pfad."));
            }
            catch (Exception ex)
            {
                note = ex.GetType().Name + ": " + ex.Message;
                try { status = Send(ctx, 400, Detail("Anfrage nicht verstanden: " + ex.Message)); } catch { }
            }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.HttpMethod} {path} -> {status} {note}");
        }

        static JObject Detail(string text) => new JObject { ["detail"] = text };

        static int Send(HttpListenerContext ctx, int status, JObject json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
            return status;
        }

        // POST /api/claude/proxy: one Messages request, answered by the model stand-in.
        static int Proxy(HttpListenerContext ctx, string key, JObject req, out string note)
        {
            var text = new StringBuilder();
            var docs = new StringBuilder();
            if (req["system"] != null) text.Append(Blocks(req["system"], docs)).Append("\n\n");
            foreach (var msg in req["messages"] as JArray ?? new JArray())
                if ((string)msg["role"] == "user") text.Append(Blocks(msg["content"], docs)).Append("\n\n");
            // A document's text is the material; the text blocks around it are the instructions.
            string prompt = text.ToString().Trim() + (docs.Length > 0 ? "\n\nText:\n" + docs : "");
            note = (ctx.Request.Headers["x-feature"] ?? "") + " (" + prompt.Length + " Zeichen)";
            if (limit > 0 && Used.TryGetValue(key, out var u) && u >= limit)
                return Send(ctx, 429, Detail("Monatliches Token-Limit erreicht."));

            string answer = Model.Answer(prompt);
            int maxTokens = (int?)req["max_tokens"] ?? 1024;
            string stop = "end_turn";
            // max_tokens cuts the answer at four characters per token (1024 gives 4096
            // characters); the Messages API stops at the model's own token count.
            if (answer.Length > maxTokens * 4) { answer = answer.Substring(0, maxTokens * 4); stop = "max_tokens"; }
            note += " " + JsonConvert.SerializeObject(answer);   // the log shows the whole answer sent
            // Usage counts a quarter of the characters plus one, so a 400-character prompt books
            // 101 tokens; the Messages API counts with the model's tokenizer instead.
            int inTokens = prompt.Length / 4 + 1, outTokens = answer.Length / 4 + 1;
            Used.AddOrUpdate(key, inTokens + outTokens, (_, old) => old + inTokens + outTokens);
            string id = "msg_" + Guid.NewGuid().ToString("N").Substring(0, 24), model = (string)req["model"] ?? "";
            if (!((bool?)req["stream"] ?? false))
                return Send(ctx, 200, new JObject
                {
                    ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = model,
                    ["content"] = new JArray(new JObject { ["type"] = "text", ["text"] = answer }),
                    ["stop_reason"] = stop, ["stop_sequence"] = null,
                    ["usage"] = new JObject { ["input_tokens"] = inTokens, ["output_tokens"] = outTokens }
                });

            // Server-sent events as the Messages API sends them, a few words per text delta.
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "text/event-stream; charset=utf-8";
            ctx.Response.SendChunked = true;
            var output = ctx.Response.OutputStream;
            void Event(string name, JObject data)
            {
                byte[] b = Encoding.UTF8.GetBytes("event: " + name + "\ndata: " + data.ToString(Formatting.None) + "\n\n");
                output.Write(b, 0, b.Length);
                output.Flush();
            }
            Event("message_start", new JObject
            {
                ["type"] = "message_start",
                ["message"] = new JObject
                {
                    ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = model,
                    ["content"] = new JArray(), ["stop_reason"] = null,
                    ["usage"] = new JObject { ["input_tokens"] = inTokens, ["output_tokens"] = 1 }
                }
            });
            Event("content_block_start", new JObject { ["type"] = "content_block_start", ["index"] = 0, ["content_block"] = new JObject { ["type"] = "text", ["text"] = "" } });
            // The Messages API may also send ping events in a stream; this one never does.
            var pieces = Regex.Matches(answer, @"(?:\S+\s*){1,4}|\s+").Cast<Match>().Select(m => m.Value);
            foreach (string piece in pieces)
                Event("content_block_delta", new JObject { ["type"] = "content_block_delta", ["index"] = 0, ["delta"] = new JObject { ["type"] = "text_delta", ["text"] = piece } });
            Event("content_block_stop", new JObject { ["type"] = "content_block_stop", ["index"] = 0 });
            Event("message_delta", new JObject { ["type"] = "message_delta", ["delta"] = new JObject { ["stop_reason"] = stop, ["stop_sequence"] = null }, ["usage"] = new JObject { ["output_tokens"] = outTokens } });
            Event("message_stop", new JObject { ["type"] = "message_stop" });
            ctx.Response.Close();
            return 200;
        }

        // Text of a string content or of content blocks; a base64 PDF document goes to docs.
        static string Blocks(JToken content, StringBuilder docs)
        {
            if (content.Type == JTokenType.String) return (string)content;
            var sb = new StringBuilder();
            foreach (var block in content)
            {
                if ((string)block["type"] == "text") sb.Append((string)block["text"]).Append("\n\n");
                else if ((string)block["type"] == "document" && (string)block["source"]?["type"] == "base64")
                    using (var pdf = PdfDocument.Open(Convert.FromBase64String((string)block["source"]["data"])))
                        foreach (var page in pdf.GetPages())
                            docs.Append(string.Join(" ", page.GetWords().Select(w => w.Text))).Append("\n\n");
            }
            return sb.ToString().Trim();
        }
    }
}
