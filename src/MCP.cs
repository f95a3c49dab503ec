/*
 * Runs a Model Context Protocol server over standard input and output. Run feeds each JSON-RPC
 * line to Handle, which parses it and passes each message to One for dispatch by method. A
 * tools/call goes through Call to the tool methods. Those methods open a work folder read-only
 * (FindWork, LoadRead, FindDoc) to list, read or report on documents. AddRevs instead writes
 * numbered revision files into the work's inbox folder; if it can take the work lock, it takes
 * them in and saves at once, otherwise the lock holder picks them up. Tool failures come back as
 * text results marked isError, while protocol failures become JSON-RPC error objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ZalvaVex
{
    // iz-writer의 MCP 서버 — Model Context Protocol을 할 줄 아는 AI(Claude Desktop · Claude Code)가
    // 원고와 자료를 읽고 판을 넣게 한다.
    //
    // 같은 프로그램의 `--mcp` 줄실행이며, 표준 입출력으로 JSON-RPC를 한 줄씩 주고받는다.
    //
    // 같은 작품을 동시에 열어 두어도 되게 규칙이 둘이다.
    //  1. 닫힌 작품 — 이 프로그램이 작품 폴더에 잠금을 걸고 받을 판을 바로 받아 저장한다.
    //  2. 열린 작품 — 받을 판 폴더에 파일만 넣고, Iz Writer가 폴더를 살펴 판으로 받는다.
    internal static class Mcp
    {
        /// <summary>
        /// Sent to the client as the "instructions" field of the initialize result, so the rules
        /// for file layout and revision order reach the model before any tool call.
        /// </summary>
        private const string Guide = "ZalvaVex(웹소설 글쓰기 프로그램)의 작품 폴더를 읽고, 원고·자료에 판(rev)을 넣습니다. "
            + "작품 = 폴더 하나, 원고는 회차 .txt, 자료는 설정·인물·복선·메모 4묶음. "
            + "글 파일: 첫 줄 제목(글자 수에서 빠짐), 빈 줄, 본문. "
            + "본문은 문단 앞에 빈칸 1칸, 문단 사이 빈 줄 1줄, 서식 없음. "
            + "고친 순서가 있는 여러 판(초고1 → 초고2 → 퇴고1 …)은 add_revs 한 번에 순서대로 넣으세요. "
            + "판 메모가 남고, 마지막 판이 지금 글이 됩니다. "
            + "문서는 get_tree가 주는 file 경로(예: 원고/56화.txt)로 가리킵니다. "
            + ".revs 폴더와 work.json은 직접 고치지 마세요.";

        /// <summary>작품 폴더 — 환경 변수 ZALVAVEX_ROOT가 있으면 그것, 없으면 설정의 작품 폴더</summary>
        public static Func<string> RootDir = () =>
            Environment.GetEnvironmentVariable("ZALVAVEX_ROOT") ?? Settings.Load().RootDir;

        // ─── 실행 ─────────────────────────────────────────────────────

        public static int Run()
        {
            // Both streams use UTF-8 without a byte order mark, so the first answer is not
            // prefixed with one, which would break JSON parsing on the client side.
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            // AutoFlush with a bare "\n" makes each answer leave at once as exactly one
            // LF-terminated line, which is what line-by-line JSON-RPC framing needs; the Windows
            // default would be CRLF.
            var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))
            {
                AutoFlush = true,
                NewLine = "\n",
            };
            // Takes any reader and writer, so the loop can also be driven by in-memory text rather
            // than the console.
            return Run(input, output);
        }

        public static int Run(TextReader input, TextWriter output)
        {
            string line;
            // The loop ends only when ReadLine returns null at end of input, and the method then
            // returns 0.
            while ((line = input.ReadLine()) != null)
            {
                // Blank or whitespace-only lines are not messages and get no answer, not even a
                // parse error.
                if (line.Trim().Length == 0) continue;
                string answer;
                // Handle already catches parse errors; anything else that escapes becomes a
                // JSON-RPC internal error (-32603) with a null id, because the request id is not
                // known here.
                try { answer = Handle(line); }
                catch (Exception e) { answer = MiniJson.WriteLine(Error(null, -32603, e.Message)); }
                // A null answer means the line held only notifications, so nothing at all is
                // written for it.
                if (answer != null) { output.WriteLine(answer); output.Flush(); }
            }
            return 0;
        }

        /// <summary>
        /// A JSON parse failure is answered with the standard parse-error code -32700 and a null
        /// id.
        /// </summary>
        public static string Handle(string line)
        {
            object parsed;
            try { parsed = MiniJson.Parse(line); }
            catch (Exception e) { return MiniJson.WriteLine(Error(null, -32700, "JSON을 읽지 못함: " + e.Message)); }

            // A top-level JSON array is a batch, and each element is answered by One on its own;
            // elements that are not objects reach One as null and get an invalid-request error.
            var batch = parsed as List<object>;
            if (batch != null)
            {
                var answers = batch.Select(o => One(o as Dictionary<string, object>))
                    .Where(r => r != null).ToList();
                // Notifications are dropped from the batch answer, and a batch made only of
                // notifications yields null, so nothing is written; for example, two
                // "notifications/…" messages in one array produce no output line.
                return answers.Count == 0 ? null : MiniJson.WriteLine(answers);
            }
            var one = One(parsed as Dictionary<string, object>);
            return one == null ? null : MiniJson.WriteLine(one);
        }

        /// <summary>
        /// Supported protocol versions, newest first; the first entry is the one offered when the
        /// client asks for a version not in this list.
        /// </summary>
        private static readonly string[] Protocols = { "2025-06-18", "2025-03-26", "2024-11-05" };

        /// <summary>
        /// Builds the response object for one message, or returns null when no answer must be sent.
        /// </summary>
        private static Dictionary<string, object> One(Dictionary<string, object> m)
        {
            if (m == null) return Error(null, -32600, "요청 모양이 아님");
            object id; m.TryGetValue("id", out id);
            // The check uses ContainsKey, not the id's value, so {"id": null} still counts as a
            // request and is answered with a null id.
            bool note = !m.ContainsKey("id");             // 알림(id 없음)은 답하지 않음
            var method = MiniJson.S(m, "method");
            if (method == null) return note ? null : Error(id, -32600, "method 없음");
            var args = m.TryGetValue("params", out var p) ? p as Dictionary<string, object> : null;
            try
            {
                object result;
                switch (method)
                {
                    case "initialize":
                    {
                        // The client's requested version is echoed back only if it appears in
                        // Protocols; any other value gets Protocols[0] in reply.
                        var req = MiniJson.S(args, "protocolVersion", Protocols[0]);
                        result = new Dictionary<string, object>
                        {
                            ["protocolVersion"] = Protocols.Contains(req) ? req : Protocols[0],
                            ["capabilities"] = new Dictionary<string, object>
                            { ["tools"] = new Dictionary<string, object> { ["listChanged"] = false } },
                            ["serverInfo"] = new Dictionary<string, object>
                            { ["name"] = "zalvavex", ["title"] = "ZalvaVex", ["version"] = AppInfo.Version },
                            ["instructions"] = Guide,
                        };
                        break;
                    }
                    // ping is answered with an empty result object.
                    case "ping":
                        result = new Dictionary<string, object>();
                        break;
                    // The tool list is fixed, which is why initialize reports listChanged as
                    // false.
                    case "tools/list":
                        result = new Dictionary<string, object> { ["tools"] = Tools() };
                        break;
                    case "tools/call":
                    {
                        // A missing name becomes "", which Call reports as an unknown tool instead
                        // of failing here.
                        var name = MiniJson.S(args, "name", "");
                        var a = args != null && args.TryGetValue("arguments", out var av)
                            ? av as Dictionary<string, object> : null;
                        // Missing or non-object arguments become an empty dictionary, so each
                        // tool's Arg check reports the missing key by name.
                        result = Call(name, a ?? new Dictionary<string, object>());
                        break;
                    }
                    default:
                        // Unknown methods are silently ignored when they are notifications; every
                        // other unknown method gets the standard method-not-found code -32601.
                        if (method.StartsWith("notifications/") || note) return null;
                        return Error(id, -32601, "모르는 method: " + method);
                }
                // A known method sent without an id still runs in full (a tools/call can write
                // revisions), and only its result is discarded.
                if (note) return null;
                return new Dictionary<string, object>
                {
                    ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result,
                };
            }
            catch (Exception e)
            {
                // Tool failures are caught inside Call, so only failures in the protocol handling
                // itself reach this point and become -32603 with the request's id.
                return note ? null : Error(id, -32603, e.Message);
            }
        }

        /// <summary>
        /// Builds a JSON-RPC error response; id is null when the request could not be read far
        /// enough to find it.
        /// </summary>
        private static Dictionary<string, object> Error(object id, int code, string text)
        => new Dictionary<string, object>
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id,
            ["error"] = new Dictionary<string, object> { ["code"] = code, ["message"] = text },
        };

        // ─── 도구 정의 ───────────────────────────────────────────────

        private static Dictionary<string, object> Str(string desc)
        => new Dictionary<string, object> { ["type"] = "string", ["description"] = desc };

        /// <summary>
        /// Schema fragment for an integer argument, used the same way as Str for strings.
        /// </summary>
        private static Dictionary<string, object> Int(string desc)
        => new Dictionary<string, object> { ["type"] = "integer", ["description"] = desc };

        /// <summary>
        /// Builds one tool entry in MCP tool-list form; every tool is marked non-destructive and
        /// closed-world, and only readOnly differs between tools.
        /// </summary>
        private static Dictionary<string, object> Tool(string name, string title, string desc,
                                                       Dictionary<string, object> props,
                                                       string[] required, bool readOnly)
        {
            var schema = new Dictionary<string, object>
            {
                ["type"] = "object",
                ["properties"] = props,
            };
            // "required" is left out entirely when no argument is required, as for list_works;
            // otherwise the names go in as a List<object>, the same shape used for the other
            // arrays here.
            if (required.Length > 0) schema["required"] = required.Cast<object>().ToList();
            return new Dictionary<string, object>
            {
                ["name"] = name, ["title"] = title, ["description"] = desc, ["inputSchema"] = schema,
                ["annotations"] = new Dictionary<string, object>
                {
                    ["readOnlyHint"] = readOnly, ["destructiveHint"] = false, ["openWorldHint"] = false,
                },
            };
        }

        /// <summary>
        /// Declares the seven tools; each name here has to match a case in Call's switch, or the
        /// tool is listed but answered as unknown.
        /// </summary>
        private static List<object> Tools()
        {
            // Shared argument descriptions; they list exactly the forms FindWork and FindDoc
            // accept.
            const string workArg = "작품 이름(작품 폴더 이름 또는 제목) 또는 작품 폴더 전체 경로. "
                                 + "list_works로 확인";
            const string docArg = "문서: get_tree의 file 경로(예: 원고/56화.txt, 자료/인물/하린.txt, "
                                + ".txt는 빼도 됨), 문서 id(d0017) 또는 제목 첫 줄";
            return new List<object>
            {
                Tool("list_works", "작품 목록", "작품 폴더에 있는 작품 목록(제목, 폴더, 지금 Iz Writer에 열려 있는지).",
                     new Dictionary<string, object>(), new string[0], readOnly: true),
                Tool("get_tree", "트리 보기", "작품의 자료·원고 트리. 문서마다 file 경로, 제목, rev 수, 글자 수(공백 포함). "
                     + "휴지통은 뺌.", new Dictionary<string, object>
                { ["work"] = Str(workArg) }, new[] { "work" }, readOnly: true),
                Tool("read_doc", "글 읽기", "문서의 지금 글, 또는 rev 번호를 주면 그 판의 글.",
                     new Dictionary<string, object>
                     { ["work"] = Str(workArg), ["doc"] = Str(docArg), ["rev"] = Int("판 번호(빼면 지금 글)") },
                     new[] { "work", "doc" }, readOnly: true),
                Tool("list_revs", "판 목록", "문서의 판(rev) 목록: 번호, 시간, 메모, 글자 수.",
                     new Dictionary<string, object>
                     { ["work"] = Str(workArg), ["doc"] = Str(docArg) },
                     new[] { "work", "doc" }, readOnly: true),
                Tool("add_revs", "판 넣기",
                    "문서에 판을 순서대로 넣습니다(배열 순서 = 판 순서, 마지막 판이 지금 글). "
                    + "앞 판과 똑같은 글은 건너뜀. 없는 경로(예: 원고/2부/71화)면 새 문서를 만들어 트리에 넣음. "
                    + "작품이 Iz Writer에 열려 있으면 열린 프로그램이 2초 안에 받고, 닫혀 있으면 바로 받음.",
                    new Dictionary<string, object>
                    {
                        ["work"] = Str(workArg),
                        ["doc"] = Str("문서 경로(원고/… 또는 자료/설정|인물|복선|메모/…) 또는 id·제목. 새 문서는 경로로"),
                        ["revs"] = new Dictionary<string, object>
                        {
                            ["type"] = "array",
                            ["minItems"] = 1,
                            ["description"] = "넣을 판들(고친 순서대로)",
                            ["items"] = new Dictionary<string, object>
                            {
                                ["type"] = "object",
                                ["properties"] = new Dictionary<string, object>
                                {
                                    ["note"] = Str("판 메모(예: 초고2, 퇴고1)"),
                                    ["text"] = Str("글 전체(첫 줄 제목)"),
                                },
                                ["required"] = new List<object> { "text" },
                            },
                        },
                    }, new[] { "work", "doc", "revs" }, readOnly: false),
                Tool("create_work", "새 작품", "작품 폴더에 새 작품을 만듭니다(빈 작품: work.json만). 같은 이름이 있으면 못 만듦.",
                     new Dictionary<string, object>
                     { ["title"] = Str("작품 이름(폴더 이름이 됨)"), ["goal"] = Int("회차 목표 글자 수(빼면 5500)") },
                     new[] { "title" }, readOnly: false),
                Tool("read_log", "처리 기록", "받을 판 처리 기록(받은 판, 건너뛴 판, 못 받은 판)의 마지막 줄들. "
                     + "작품이 열려 있을 때 넣은 판이 들어갔는지 확인할 때.",
                     new Dictionary<string, object>
                     { ["work"] = Str(workArg), ["lines"] = Int("마지막 몇 줄(빼면 20)") },
                     new[] { "work" }, readOnly: true),
            };
        }

        /// <summary>
        /// Wraps a string as a single text content item; with error set, the client sees a failed
        /// tool call inside a normal JSON-RPC result.
        /// </summary>
        private static Dictionary<string, object> Text(string text, bool error = false)
        {
            var r = new Dictionary<string, object>
            {
                ["content"] = new List<object>
                {
                    new Dictionary<string, object> { ["type"] = "text", ["text"] = text },
                },
            };
            if (error) r["isError"] = true;
            return r;
        }

        /// <summary>
        /// Tool-level errors are returned as isError results, so the caller's JSON-RPC exchange
        /// still succeeds; McpError messages go out unchanged, and any other exception gets an "오류:
        /// " prefix.
        /// </summary>
        private static Dictionary<string, object> Call(string name, Dictionary<string, object> a)
        {
            try
            {
                switch (name)
                {
                    case "list_works": return Text(ListWorks());
                    case "get_tree": return Text(GetTree(Arg(a, "work")));
                    // rev is passed only when the key is present, so leaving it out means the
                    // current text rather than revision 0.
                    case "read_doc": return Text(ReadDoc(Arg(a, "work"), Arg(a, "doc"),
                                                         a.ContainsKey("rev") ? MiniJson.I(a, "rev", 0) : (int?)null));
                    case "list_revs": return Text(ListRevs(Arg(a, "work"), Arg(a, "doc")));
                    case "add_revs": return Text(AddRevs(Arg(a, "work"), Arg(a, "doc"),
                                                         MiniJson.L(a, "revs")));
                    // goal defaults to 5500 here, and CreateWork also replaces a zero or negative
                    // goal with 5500.
                    case "create_work": return Text(CreateWork(Arg(a, "title"), MiniJson.I(a, "goal", 5500)));
                    // The default of 20 lines is later clamped by ReadLog to the range 1..500.
                    case "read_log": return Text(ReadLog(Arg(a, "work"), MiniJson.I(a, "lines", 20)));
                    default: return Text("모르는 도구: " + name, true);
                }
            }
            catch (McpError e) { return Text(e.Message, true); }
            catch (Exception e) { return Text("오류: " + e.Message, true); }
        }

        /// <summary>
        /// Required string argument: null, empty or whitespace-only values raise an McpError naming
        /// the key, and the value is returned trimmed.
        /// </summary>
        private static string Arg(Dictionary<string, object> a, string k)
        {
            var s = MiniJson.S(a, k);
            if (string.IsNullOrWhiteSpace(s)) throw new McpError(k + " 값이 없습니다");
            return s.Trim();
        }

        // ─── 작품·문서 찾기 ───────────────────────────────────────────

        /// <summary>작품이 지금 다른 곳(ZalvaVex)에 열려 있는지 — 잠금을 잡지 못하면 열린 것</summary>
        private static bool IsOpen(string dir)
        {
            // TryLock returns null when the lock is already held elsewhere; when it succeeds, the
            // lock is released at once, so the answer is only a snapshot and can change right
            // after.
            var s = Work.TryLock(dir);
            if (s == null) return true;
            s.Dispose();
            return false;
        }

        /// <summary>작품을 찾는다 — 전체 경로·폴더 이름·제목</summary>
        private static string FindWork(string work)
        {
            // A rooted path is accepted only if it is a work folder, and it is returned normalized
            // by GetFullPath.
            if (Path.IsPathRooted(work))
            {
                if (!Work.IsWork(work)) throw new McpError("작품 폴더가 아닙니다(work.json 없음): " + work);
                return Path.GetFullPath(work);
            }
            // A relative name is first tried as a folder under the root, but only when it has no
            // "..", so a name cannot climb out of the root that way.
            var root = RootDir();
            var here = Path.Combine(root, work);
            if (!work.Contains("..") && Work.IsWork(here)) return here;
            // Otherwise titles are compared case-insensitively in WorkDirs order, so when two
            // works share a title, the one whose folder sorts first wins.
            foreach (var dir in WorkDirs())
                if (string.Equals(TitleOf(dir), work, StringComparison.OrdinalIgnoreCase)) return dir;
            throw new McpError($"작품 '{work}'을(를) 찾지 못했습니다. list_works로 이름을 확인하세요(작품 폴더: {root})");
        }

        /// <summary>
        /// A missing root gives an empty list rather than an error; sorting case-insensitively
        /// keeps both the listing and the title lookup in a stable order.
        /// </summary>
        private static IEnumerable<string> WorkDirs()
        {
            var root = RootDir();
            if (!Directory.Exists(root)) return Enumerable.Empty<string>();
            return Directory.GetDirectories(root).Where(Work.IsWork)
                .OrderBy(d => d, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the title from work.json; if the file is missing, unreadable or not valid JSON,
        /// the folder name is used instead.
        /// </summary>
        private static string TitleOf(string dir)
        {
            try
            {
                var j = MiniJson.Parse(File.ReadAllText(Path.Combine(dir, "work.json"), Encoding.UTF8))
                    as Dictionary<string, object>;
                return MiniJson.S(j, "title", Path.GetFileName(dir));
            }
            catch { return Path.GetFileName(dir); }
        }

        /// <summary>읽기 전용으로 연다 — 다른 프로그램이 저장하는 동안 파일이 잠겨 있으면 다시 해본다</summary>
        private static Work LoadRead(string dir)
        {
            // Makes up to five attempts: failures with i from 0 to 3 sleep 150 ms and retry, and
            // on the fifth the exception filter is false, so the error propagates after about 600
            // ms of waiting.
            for (int i = 0; ; i++)
            {
                try { return Work.Load(dir, true); }
                catch (Exception) when (i < 4) { System.Threading.Thread.Sleep(150); }
            }
        }

        /// <summary>
        /// Uses forward slashes so stored paths compare equal to the slash-style paths clients
        /// send.
        /// </summary>
        private static string Rel(Doc d) => d.File.Replace('\\', '/');

        /// <summary>문서를 찾는다 — get_tree의 file 경로(확장자를 빼도 됨) · id(d0017) · 제목의 첫 줄</summary>
        private static Doc FindDoc(Work w, string doc, bool required = true)
        {
            // Normalizes the key; for example, "\원고\56화" becomes "원고/56화", and withTxt becomes
            // "원고/56화.txt".
            var key = doc.Replace('\\', '/').Trim().TrimStart('/');
            var withTxt = key.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ? key : key + ".txt";
            // Documents in the trash are never matched by any of the three lookups.
            var all = w.AllDocs().Where(d => !w.IsInTrash(d.Node)).ToList();
            // The lookup order is file path first, then id, then title, so a title that looks like
            // another document's path or id loses to that document.
            var hit = all.FirstOrDefault(d => string.Equals(Rel(d), withTxt, StringComparison.OrdinalIgnoreCase))
                   ?? all.FirstOrDefault(d => string.Equals(d.Id, key, StringComparison.OrdinalIgnoreCase));
            if (hit == null)
            {
                // The title match is exact and case-sensitive, unlike the path and id matches, and
                // compares against the raw argument rather than the slash-normalized key.
                var same = all.Where(d => string.Equals(d.Title.Trim(), doc.Trim(), StringComparison.Ordinal)).ToList();
                // Exactly one title match is used; several matches are refused with their paths
                // listed, so the caller can choose one, and zero falls through.
                if (same.Count == 1) hit = same[0];
                else if (same.Count > 1)
                    throw new McpError($"제목이 '{doc}'인 문서가 {same.Count}개입니다. file 경로로 주세요: "
                        + string.Join(", ", same.Select(Rel)));
            }
            // With required false, a miss returns null; AddRevs relies on this to treat the
            // argument as a new document path.
            if (hit == null && required)
                throw new McpError($"문서 '{doc}'을(를) 찾지 못했습니다. get_tree로 file 경로를 확인하세요");
            return hit;
        }

        // ─── 도구들 ──────────────────────────────────────────────────

        private static string ListWorks()
        {
            var root = RootDir();
            var sb = new StringBuilder();
            sb.AppendLine("작품 폴더: " + root);
            var dirs = WorkDirs().ToList();
            // "작품 없음" is printed both when the root folder is missing and when it has no work
            // folders.
            if (dirs.Count == 0) sb.AppendLine("작품 없음");
            foreach (var dir in dirs)
                sb.AppendLine($"- {TitleOf(dir)} | 폴더: {Path.GetFileName(dir)}"
                              + (IsOpen(dir) ? " | 지금 Iz Writer에 열려 있음" : ""));
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Lists the tree as indented text, two spaces per level, with folders in brackets followed
        /// by their contents.
        /// </summary>
        private static string GetTree(string work)
        {
            var dir = FindWork(work);
            var w = LoadRead(dir);
            var sb = new StringBuilder();
            void Walk(Node n, int depth)
            {
                foreach (var c in n.Children)
                {
                    var ind = new string(' ', depth * 2);
                    // Document lines carry the file path and id that FindDoc accepts, plus the
                    // revision count and character count.
                    if (c.IsDoc)
                        sb.AppendLine($"{ind}- {c.Doc.Title} | file: {Rel(c.Doc)} | id: {c.Id} | "
                                      + $"rev {c.Doc.Revs.Count} | {c.Doc.CharsWithSpaces}자");
                    else
                    {
                        sb.AppendLine($"{ind}[{c.Name}]");
                        Walk(c, depth + 1);
                    }
                }
            }
            // Both top-level branches start at depth 1, so their children sit one level under the
            // bracketed headers.
            sb.AppendLine($"작품: {w.Title} (목표 {w.Goal}자) · 폴더 {dir}");
            sb.AppendLine("[자료]");
            Walk(w.Material, 1);
            sb.AppendLine("[원고]");
            Walk(w.Manuscript, 1);
            return sb.ToString().TrimEnd();
        }

        private static string ReadDoc(string work, string doc, int? rev)
        {
            var w = LoadRead(FindWork(work));
            var d = FindDoc(w, doc);
            // Without rev, the current text is returned under a header that gives the revision
            // count.
            if (rev == null)
                return $"[{Rel(d)} · 지금 글 · rev {d.Revs.Count}개 중 마지막]\n" + d.Text;
            var info = d.RevInfoOf(rev.Value);
            var text = d.ReadRev(rev.Value);
            // Both the revision record and its stored text must exist; otherwise the error lists
            // the revision numbers that do exist.
            if (info == null || text == null)
                throw new McpError($"'{d.Title}'에 rev {rev}가 없습니다(판 {string.Join(", ", d.Revs.Select(r => r.N))})");
            return $"[{Rel(d)} · rev {info.N} · {info.Time:yyyy-MM-dd HH:mm} · {info.Note}]\n" + text;
        }

        private static string ListRevs(string work, string doc)
        {
            var w = LoadRead(FindWork(work));
            var d = FindDoc(w, doc);
            var sb = new StringBuilder();
            sb.AppendLine($"{d.Title} ({Rel(d)}) 판 {d.Revs.Count}개");
            // Revisions are listed in number order whatever order they are stored in, and an empty
            // note shows as "-".
            foreach (var r in d.Revs.OrderBy(x => x.N))
                sb.AppendLine($"- rev {r.N} | {r.Time:yyyy-MM-dd HH:mm} | {r.Chars}자 | "
                              + (string.IsNullOrEmpty(r.Note) ? "-" : r.Note));
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Turns a note or title into a file-name part: invalid characters become '_', the ends are
        /// trimmed, trailing dots are removed, and the result is cut to 60 characters. For example,
        /// "초고:2." becomes "초고_2"; the result can be empty.
        /// </summary>
        private static string SafeName(string s)
        {
            var bad = Path.GetInvalidFileNameChars();
            var t = new string(s.Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
            return t.Length <= 60 ? t : t.Substring(0, 60);
        }

        private static string AddRevs(string work, string doc, List<object> revs)
        {
            var dir = FindWork(work);
            // Entries that are not objects are dropped silently; a missing note becomes "", while
            // a missing text leaves null, which rejects the whole call before any file is written.
            var pairs = revs.OfType<Dictionary<string, object>>()
                .Select(r => (note: MiniJson.S(r, "note", "") ?? "", text: MiniJson.S(r, "text")))
                .ToList();
            if (pairs.Count == 0 || pairs.Any(x => x.text == null))
                throw new McpError("revs에 text가 있는 판을 하나 이상 주세요");

            // 문서는 읽기 전용으로 연 작품에서 찾는다. 없는 문서면 주어진 경로를 검사해
            // 새 문서 자리로 쓴다 — 트리에 넣는 것은 받을 판을 받는 쪽이 한다.
            var w = LoadRead(dir);
            var d = FindDoc(w, doc, required: false);
            string rel;
            if (d != null) rel = Rel(d);
            else
            {
                // A new document must be given as a path; for example, "원고/2부/71화" becomes
                // "원고/2부/71화.txt", with parts ["원고", "2부", "71화.txt"], and the first part must be
                // the manuscript or material folder.
                rel = doc.Replace('\\', '/').Trim().TrimStart('/');
                if (!rel.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) rel += ".txt";
                var parts = rel.Split('/');
                if (rel.Contains("..") || Path.IsPathRooted(rel) || parts.Length < 2
                    || parts.Any(s => s.Trim().Length == 0)
                    || (parts[0] != Work.ManuscriptDir && parts[0] != Work.MaterialDir))
                    throw new McpError($"문서 '{doc}'이(가) 없습니다. 새 문서는 '원고/71화'나 '자료/인물/하린'처럼 경로로 주세요");
                // Each path part is checked separately, because '/' has already split them and is
                // not itself in the invalid set.
                if (parts.Any(s => s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
                    throw new McpError("경로에 파일 이름으로 못 쓰는 글자가 있습니다: " + rel);
            }
            // Each document gets its own inbox folder, named by its path without ".txt" (for the
            // example, 원고/2부/71화 under the inbox); the files inside are its pending revisions.
            var folder = Path.Combine(w.InboxPath, rel.Substring(0, rel.Length - 4)
                .Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(folder);

            // Numbering continues after whatever is already waiting; if InboxName reports 1 and 3
            // for the existing files, next is 4. Files it reports as int.MaxValue do not count.
            int next = 1;
            foreach (var f in Directory.GetFiles(folder, "*.txt"))
            {
                var m = Work.InboxName(f);
                if (m.num != int.MaxValue) next = Math.Max(next, m.num + 1);
            }

            var made = new List<string>();
            foreach (var p in pairs)
            {
                // The number is zero-padded to two digits, with the cleaned note appended; next 4
                // with note "퇴고1" gives "04 퇴고1.txt", and 100 stays "100".
                var name = next.ToString("00") + (p.note.Trim().Length > 0 ? " " + SafeName(p.note) : "")
                           + ".txt";
                var path = Path.Combine(folder, name);
                var tmp = path + ".part";
                // The text is written to a ".part" file and then moved into place, so a scan for
                // "*.txt" never sees a half-written revision; it passes through Doc.FromFile and
                // Doc.ToFile to reach the form Doc writes.
                File.WriteAllText(tmp, Doc.ToFile(Doc.FromFile(p.text)), new UTF8Encoding(false));
                // File.Move does not overwrite, so an existing file with the same name is deleted
                // first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                made.Add(name);
                next++;
            }

            var sb = new StringBuilder();
            sb.AppendLine($"받을 판에 {made.Count}개 넣음: "
                          + $"받을 판/{rel.Substring(0, rel.Length - 4)}/ "
                          + string.Join(", ", made));

            // 작품이 닫혀 있으면 잠금을 잡고 받을 판을 바로 받아 저장한다.
            // Iz Writer가 열어 두어 잠겨 있으면 파일만 두고, 열린 프로그램이 받는다.
            using (var lk = Work.TryLock(dir))
            {
                // A null lock means another process holds the work, so the files stay in the inbox
                // and the call returns without loading the work for writing.
                if (lk == null)
                {
                    sb.AppendLine("작품이 Iz Writer에 열려 있어 열린 프로그램이 2초 안에 판으로 받습니다. 확인은 read_log로.");
                    return sb.ToString().TrimEnd();
                }
                // Loaded writable only while the lock is held; the using block releases the lock
                // after the save.
                var w2 = Work.Load(dir, false);
                w2.TakeClosedChanges();      // 닫힌 작품에 남은 바뀐 내용을 받을 판보다 먼저 받는다
                // work.json is saved only when some document reports NeedsJson, so a call whose
                // revisions were all skipped leaves it untouched.
                w2.TakeInbox();
                if (w2.AllDocs().Any(x => x.NeedsJson)) w2.SaveJson();
                foreach (var n in w2.Notices) sb.AppendLine(n);
                // The document is looked up again by rel in the freshly loaded work, so a newly
                // created document is found by the path it was given.
                var got = FindDoc(w2, rel, required: false);
                if (got != null) sb.AppendLine($"지금 '{got.Title}' ({Rel(got)}) rev {got.Revs.Count}개");
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// The folder name comes from SafeName, but the stored title keeps the original trimmed
        /// text; for example, "a/b" makes the folder "a_b" with the title "a/b".
        /// </summary>
        private static string CreateWork(string title, int goal)
        {
            var safe = SafeName(title);
            if (safe.Length == 0) throw new McpError("작품 이름을 주세요");
            var root = RootDir();
            var dir = Path.Combine(root, safe);
            // An existing but empty folder is reused; only a non-empty one is refused.
            if (Directory.Exists(dir) && Directory.EnumerateFileSystemEntries(dir).Any())
                throw new McpError("같은 이름의 폴더가 이미 있습니다: " + dir);
            var w = Work.Create(dir, title.Trim(), goal > 0 ? goal : 5500);
            return $"새 작품 '{w.Title}'을(를) 만들었습니다: {dir}\n회차는 add_revs에 doc '원고/01화'처럼 주면 생깁니다.";
        }

        private static string ReadLog(string work, int lines)
        {
            var dir = FindWork(work);
            // Reads the log directly without loading or locking the work, so it also works while
            // the work is open elsewhere.
            var log = Path.Combine(dir, Work.InboxDir, Work.InboxLogName);
            if (!File.Exists(log)) return "처리 기록 없음(받을 판으로 받은 판이 아직 없음)";
            var all = File.ReadAllLines(log, Encoding.UTF8);
            // The requested count is clamped to 1..500; for example, 0 shows one line and 1000
            // shows 500.
            var n = Math.Max(1, Math.Min(500, lines));
            var tail = all.Skip(Math.Max(0, all.Length - n));
            // Waiting revisions are the .txt files in the inbox's subfolders, since each document
            // has its own folder; files directly in the inbox root, including the log, are not
            // counted.
            var waiting = Directory.GetFiles(Path.Combine(dir, Work.InboxDir), "*.txt",
                                             SearchOption.AllDirectories)
                .Count(f => !string.Equals(Path.GetFileName(f), Work.InboxLogName, StringComparison.OrdinalIgnoreCase)
                            && Path.GetDirectoryName(f) != Path.Combine(dir, Work.InboxDir));
            return string.Join("\n", tail) + (waiting > 0 ? $"\n(아직 안 받은 파일 {waiting}개)" : "");
        }

        // ─── 연결 설정 ───────────────────────────────────────────────

        /// <summary>연결 설정에 적을 실행 파일 — 지금 돌고 있는 프로그램의 전체 경로</summary>
        public static string ServerExe => System.Windows.Forms.Application.ExecutablePath;

        /// <summary>
        /// Produces the client configuration entry that starts this same executable with "--mcp"
        /// under the server key "zalvavex".
        /// </summary>
        public static string ConfigText(string exe) => MiniJson.Write(
            new Dictionary<string, object>
            {
                ["mcpServers"] = new Dictionary<string, object>
                {
                    ["zalvavex"] = new Dictionary<string, object>
                    {
                        ["command"] = exe,
                        ["args"] = new List<object> { "--mcp" },
                    },
                },
            }).TrimEnd();

        /// <summary>
        /// Marks errors meant for the caller; Call shows its message as the tool's error text with
        /// no prefix.
        /// </summary>
        private class McpError : Exception
        {
            public McpError(string m) : base(m) { }
        }
    }
}
