// Stand-in for AutoCAD's core console (accoreconsole.exe), which can't be had here. It takes
// /i <drawing> (optional), /s <script> and /l <language>, runs the script commands that the DWG
// export writes (FILEDIA, DXFIN, PDMODE, SAVEAS, QSAVE) and saves the drawing as plain text: a first
// line "DWG-STANDIN 1", then DXF text holding a HEADER section (the drawing's variables) and an
// ENTITIES section (the opened drawing's entities, then the imported ones), ending in EOF. A
// malformed script, an unreadable DXF or drawing, or a drawing it cannot write is refused with a
// message on stdout and a non-zero exit code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace AcCoreConsole
{
    /// <summary>
    /// Main calls Run, which reads the switches, opens the /i file or starts an empty Drawing, and
    /// splits the whole script into one queue of answers. RunScript then takes the answers in
    /// order, and each command pulls its own operands through Next or NextInt. ParseDxf fills a
    /// Drawing from either a saved drawing or an imported DXF, and Save writes it back in the same
    /// text form. Every failure is a Refusal, and Main prints its message and returns its exit
    /// code. Unlike AutoCAD, which writes binary DWG, this saves text, and OpenDrawing accepts only
    /// files whose first line is DrawingSignature.
    /// </summary>
    public static class Program
    {
        private const string DrawingSignature = "DWG-STANDIN 1";
        private const int BadArguments = 1;
        private const int BadScript = 2;
        private const int Unreadable = 3;
        private const int SaveFailed = 4;

        private static readonly string[] SaveFormats = { "2000", "2004", "2007", "2010", "2013", "2018" };

        /// <summary>
        /// Usage: accoreconsole [/i drawing] /s script [/l language]. Exits 0 once the script has run.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                Run(args);
                return 0;
            }
            catch (Refusal refusal)
            {
                Console.WriteLine(refusal.Message);
                return refusal.ExitCode;
            }
        }

        private static void Run(string[] args)
        {
            string drawingPath = null;
            string scriptPath = null;
            for (int i = 0; i < args.Length; i++)
            {
                string name = args[i].ToLowerInvariant();
                if (i + 1 >= args.Length || (name != "/i" && name != "/s" && name != "/l"))
                {
                    throw new Refusal(BadArguments, "Usage: accoreconsole [/i drawing] /s script [/l language]. Not understood: " + args[i]);
                }

                string value = args[++i];
                // The /l value is read past and ignored here, while AutoCAD's core console uses it
                // to pick the language of the session.
                if (name == "/i")
                {
                    drawingPath = value;
                }
                else if (name == "/s")
                {
                    scriptPath = value;
                }
            }

            if (scriptPath == null)
            {
                throw new Refusal(BadArguments, "No script: /s <script> is required.");
            }

            Console.WriteLine("Stand-in core console.");
            var drawing = drawingPath == null ? new Drawing() : OpenDrawing(Path.GetFullPath(drawingPath));
            RunScript(ReadScript(scriptPath), drawing);
            Console.WriteLine("Script done.");
        }

        /// <summary>
        /// Each line holds answers separated by spaces outside quotes, each one an Enter. An empty
        /// answer would repeat the previous command, which the export never means, so it is refused.
        /// </summary>
        private static Queue<string> ReadScript(string scriptPath)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(scriptPath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new Refusal(BadScript, "Cannot read script '" + scriptPath + "': " + ex.Message);
            }

            var tokens = new Queue<string>();
            for (int n = 0; n < lines.Length; n++)
            {
                var current = new StringBuilder();
                bool quoted = false;
                foreach (char c in lines[n] + " ")
                {
                    if (c == '"')
                    {
                        quoted = !quoted;
                        continue;
                    }

                    if (c == ' ' && !quoted)
                    {
                        if (current.Length == 0)
                        {
                            throw new Refusal(BadScript, $"Script line {n + 1}: empty input would repeat the last command.");
                        }

                        tokens.Enqueue(current.ToString());
                        current.Clear();
                        continue;
                    }

                    current.Append(c);
                }

                if (quoted)
                {
                    throw new Refusal(BadScript, $"Script line {n + 1}: unclosed quote.");
                }
            }

            return tokens;
        }

        private static void RunScript(Queue<string> tokens, Drawing drawing)
        {
            bool fileDialogs = true;
            while (tokens.Count > 0)
            {
                string command = tokens.Dequeue().TrimStart('_', '.', '-').ToUpperInvariant();
                Console.WriteLine("Command: " + command);
                switch (command)
                {
                    case "FILEDIA":
                        fileDialogs = NextInt(tokens, command) != 0;
                        break;
                    case "PDMODE":
                        drawing.Header["$PDMODE"] = new List<Pair> { new Pair(70, NextInt(tokens, command).ToString(CultureInfo.InvariantCulture)) };
                        break;
                    case "DXFIN":
                        RequireNoDialogs(fileDialogs, command);
                        ImportDxf(drawing, Path.GetFullPath(Next(tokens, command)));
                        break;
                    case "SAVEAS":
                        RequireNoDialogs(fileDialogs, command);
                        string format = Next(tokens, command);
                        if (!SaveFormats.Contains(format))
                        {
                            throw new Refusal(BadScript, "SAVEAS: unknown file format '" + format + "'.");
                        }

                        string target = Path.GetFullPath(Next(tokens, command));
                        if (File.Exists(target))
                        {
                            string answer = Next(tokens, command).TrimStart('_').ToUpperInvariant();
                            if (answer != "Y" && answer != "YES")
                            {
                                throw new Refusal(BadScript, "SAVEAS: '" + target + "' exists and was not replaced (answer '" + answer + "').");
                            }
                        }

                        drawing.Path = target;
                        Save(drawing);
                        break;
                    case "QSAVE":
                        if (drawing.Path == null)
                        {
                            throw new Refusal(BadScript, "QSAVE: the drawing has no file name; open one with /i or use SAVEAS.");
                        }

                        Save(drawing);
                        break;
                    default:
                        // AutoCAD prints an unknown-command message and goes on with the rest of
                        // the script, but this stub stops the whole run with exit code 2.
                        throw new Refusal(BadScript, "Unknown command \"" + command + "\".");
                }
            }
        }

        private static void RequireNoDialogs(bool fileDialogs, string command)
        {
            if (fileDialogs)
            {
                throw new Refusal(BadScript, command + ": FILEDIA is 1, so the file name would be asked in a dialog the console cannot show.");
            }
        }

        private static string Next(Queue<string> tokens, string command)
        {
            if (tokens.Count == 0)
            {
                throw new Refusal(BadScript, command + ": the script ended while the command still asked for input.");
            }

            return tokens.Dequeue();
        }

        private static int NextInt(Queue<string> tokens, string command)
        {
            string token = Next(tokens, command);
            if (!int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                throw new Refusal(BadScript, command + ": '" + token + "' is not a whole number.");
            }

            return value;
        }

        /// <summary>
        /// Into a new, empty drawing the DXF's header comes too, as with a full DXFIN; otherwise only
        /// its entities are added.
        /// </summary>
        private static void ImportDxf(Drawing drawing, string dxfPath)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(dxfPath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new Refusal(Unreadable, "Cannot read DXF '" + dxfPath + "': " + ex.Message);
            }

            var imported = new Drawing();
            ParseDxf(lines, 0, imported, "DXF '" + dxfPath + "'");
            if (drawing.Path == null && drawing.Entities.Count == 0)
            {
                foreach (var variable in imported.Header)
                {
                    drawing.Header[variable.Key] = variable.Value;
                }
            }

            drawing.Entities.AddRange(imported.Entities);
            Console.WriteLine($"DXFIN: {imported.Entities.Count} entities imported.");
        }

        private static Drawing OpenDrawing(string path)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new Refusal(Unreadable, "Cannot open drawing '" + path + "': " + ex.Message);
            }

            if (lines.Length == 0 || lines[0] != DrawingSignature)
            {
                throw new Refusal(Unreadable, "'" + path + "' is not a drawing this console can open.");
            }

            var drawing = new Drawing { Path = path };
            ParseDxf(lines, 1, drawing, "drawing '" + path + "'");
            return drawing;
        }

        /// <summary>
        /// Reads DXF group code / value lines from <paramref name="start"/>: HEADER variables and
        /// ENTITIES are kept, other sections skipped. Values are checked against their group code's
        /// type, and MESH entities against their own counts.
        /// </summary>
        private static void ParseDxf(string[] lines, int start, Drawing into, string source)
        {
            var pairs = new List<Pair>();
            for (int i = start; i + 1 < lines.Length; i += 2)
            {
                if (!int.TryParse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                {
                    throw new Refusal(Unreadable, $"{source}: line {i + 1} is not a group code.");
                }

                var pair = new Pair(code, lines[i + 1].Trim());
                if (!HasValidValue(pair))
                {
                    throw new Refusal(Unreadable, $"{source}: line {i + 2}: '{pair.Value}' does not fit group code {code}.");
                }

                pairs.Add(pair);
            }

            if ((lines.Length - start) % 2 != 0 || pairs.Count == 0 || !pairs[pairs.Count - 1].Is(0, "EOF"))
            {
                throw new Refusal(Unreadable, source + ": the file does not end with EOF.");
            }

            string section = null;
            for (int i = 0; i < pairs.Count - 1; i++)
            {
                Pair pair = pairs[i];
                if (section == null)
                {
                    if (!pair.Is(0, "SECTION") || pairs[i + 1].Code != 2)
                    {
                        throw new Refusal(Unreadable, $"{source}: expected a SECTION, found {pair.Code} '{pair.Value}'.");
                    }

                    section = pairs[++i].Value;
                }
                else if (pair.Is(0, "ENDSEC"))
                {
                    section = null;
                }
                else if (section == "HEADER" && pair.Code == 9)
                {
                    var values = new List<Pair>();
                    while (pairs[i + 1].Code != 9 && pairs[i + 1].Code != 0)
                    {
                        values.Add(pairs[++i]);
                    }

                    into.Header[pair.Value] = values;
                }
                else if (section == "ENTITIES" && pair.Code == 0)
                {
                    var entity = new List<Pair> { pair };
                    while (pairs[i + 1].Code != 0)
                    {
                        entity.Add(pairs[++i]);
                    }

                    if (pair.Value == "MESH")
                    {
                        CheckMesh(entity, source, into.Entities.Count);
                    }

                    into.Entities.Add(entity);
                }
                else if (section == "HEADER" || section == "ENTITIES")
                {
                    throw new Refusal(Unreadable, $"{source}: unexpected group code {pair.Code} in {section}.");
                }
            }

            if (section != null)
            {
                throw new Refusal(Unreadable, $"{source}: section {section} has no ENDSEC.");
            }
        }

        /// <summary>
        /// Value types by group code range, as the DXF reference gives them for the codes used here.
        /// </summary>
        private static bool HasValidValue(Pair pair)
        {
            int code = pair.Code;
            if ((code >= 10 && code <= 59) || (code >= 140 && code <= 147))
            {
                return double.TryParse(pair.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
                    && !double.IsNaN(d) && !double.IsInfinity(d);
            }

            if ((code >= 60 && code <= 99) || (code >= 170 && code <= 179))
            {
                return long.TryParse(pair.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
            }

            return true;
        }

        /// <summary>
        /// 92 vertex count, then that many 10/20/30 points; 93 face list size, then that many 90
        /// items, each face a corner count followed by vertex indices within range.
        /// </summary>
        private static void CheckMesh(List<Pair> entity, string source, int index)
        {
            string where = $"{source}: MESH entity {index + 1}";
            int at = entity.FindIndex(p => p.Code == 92);
            if (at < 0)
            {
                throw new Refusal(Unreadable, where + " has no vertex count (92).");
            }

            int vertexCount = int.Parse(entity[at].Value, CultureInfo.InvariantCulture);
            at++;
            for (int v = 0; v < vertexCount; v++, at += 3)
            {
                if (at + 2 >= entity.Count || entity[at].Code != 10 || entity[at + 1].Code != 20 || entity[at + 2].Code != 30)
                {
                    throw new Refusal(Unreadable, $"{where}: vertex {v} is not a 10/20/30 point.");
                }
            }

            if (at >= entity.Count || entity[at].Code != 93)
            {
                throw new Refusal(Unreadable, where + ": the face list size (93) does not follow the vertices.");
            }

            int size = int.Parse(entity[at].Value, CultureInfo.InvariantCulture);
            var items = entity.Skip(at + 1).Take(size).ToList();
            if (items.Count != size || items.Any(p => p.Code != 90))
            {
                throw new Refusal(Unreadable, $"{where}: the face list does not hold {size} items (90).");
            }

            for (int f = 0; f < size;)
            {
                int corners = int.Parse(items[f].Value, CultureInfo.InvariantCulture);
                if (corners < 3 || f + corners >= size)
                {
                    throw new Refusal(Unreadable, $"{where}: a face at item {f} has a bad corner count {corners}.");
                }

                for (int c = 1; c <= corners; c++)
                {
                    long vertex = long.Parse(items[f + c].Value, CultureInfo.InvariantCulture);
                    if (vertex < 0 || vertex >= vertexCount)
                    {
                        throw new Refusal(Unreadable, $"{where}: vertex index {vertex} is out of range.");
                    }
                }

                f += corners + 1;
            }
        }

        private static void Save(Drawing drawing)
        {
            // The version given to SAVEAS is only checked against SaveFormats and never changes
            // what is written, where AutoCAD would write a binary DWG of that release.
            var text = new StringBuilder();
            text.Append(DrawingSignature).Append("\r\n");
            if (drawing.Header.Count > 0)
            {
                Write(text, new Pair(0, "SECTION"), new Pair(2, "HEADER"));
                foreach (var variable in drawing.Header)
                {
                    Write(text, new Pair(9, variable.Key));
                    Write(text, variable.Value.ToArray());
                }

                Write(text, new Pair(0, "ENDSEC"));
            }

            Write(text, new Pair(0, "SECTION"), new Pair(2, "ENTITIES"));
            foreach (var entity in drawing.Entities)
            {
                Write(text, entity.ToArray());
            }

            Write(text, new Pair(0, "ENDSEC"), new Pair(0, "EOF"));

            try
            {
                using (var stream = new FileStream(drawing.Path, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    writer.Write(text.ToString());
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new Refusal(SaveFailed, "Unable to save drawing '" + drawing.Path + "': " + ex.Message);
            }

            Console.WriteLine($"Drawing saved: {drawing.Path} ({drawing.Entities.Count} entities).");
        }

        private static void Write(StringBuilder text, params Pair[] pairs)
        {
            foreach (var pair in pairs)
            {
                text.Append(pair.Code.ToString(CultureInfo.InvariantCulture)).Append("\r\n").Append(pair.Value).Append("\r\n");
            }
        }

        /// <summary>
        /// The open drawing: its file (null until saved when no /i was given), header variables in
        /// the order first set, and entities as their group code / value pairs.
        /// </summary>
        private sealed class Drawing
        {
            public string Path { get; set; }
            public Dictionary<string, List<Pair>> Header { get; } = new Dictionary<string, List<Pair>>();
            public List<List<Pair>> Entities { get; } = new List<List<Pair>>();
        }

        private readonly struct Pair
        {
            public Pair(int code, string value)
            {
                Code = code;
                Value = value;
            }

            public int Code { get; }
            public string Value { get; }

            public bool Is(int code, string value)
            {
                return Code == code && Value == value;
            }
        }

        private sealed class Refusal : Exception
        {
            public Refusal(int exitCode, string message)
                : base(message)
            {
                ExitCode = exitCode;
            }

            public int ExitCode { get; }
        }
    }
}
