// Job 20: converter.html, written by the plugin at load, run as a browser would run it: its script in
// node with the few page elements it uses, fed v1 JSON pasted or dropped; the v2 text it gives is
// then played by the host next to the v1 file it came from.
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace REPOLevelEditor.Tests
{
    /// <summary>
    /// Loads a game in the host so the converter page gets written, and takes its path, codebook
    /// hash and prefab count from the log. It then drives the page's script under node through a
    /// harness that fakes the DOM, Blob, URL and FileReader. The checks cover the v2 header and
    /// body, and the status text and class for good input, a foreign codebook and broken JSON. They
    /// also check that pasted-back output is recognized as already converted. Finally the converted
    /// and original files are played in one host session, and their module layouts are compared.
    /// </summary>
    public class ConverterTests
    {
        // Each input is pasted and converted with the button, or dropped as a file; at the end the
        // first output is pasted back in.
        const string Harness = @"
const fs = require('fs');
const [html, inputsFile] = process.argv.slice(2);
const page = fs.readFileSync(html, 'utf8');
const els = {};
const el = id => els[id] || (els[id] = { id, value: '', textContent: '', className: '', style: {}, href: '', download: '', on: {},
  classList: { add() {}, remove() {} }, addEventListener(type, f) { this.on[type] = f; } });
global.document = { getElementById: el };
global.Blob = class { constructor(parts) { this.parts = parts; } };
global.URL = { createObjectURL: blob => 'blob:' + blob.parts.join('').length };
global.FileReader = class { readAsText(file) { this.result = file.text; this.onload(); } };
(0, eval)(page.slice(page.indexOf('<script>') + 8, page.indexOf('</script>')));
const results = [];
const run = input => {
  el('input').value = ''; el('output').value = '';
  if (input.drop !== undefined) el('drop').on.drop({ preventDefault() {}, dataTransfer: { files: [{ name: input.name, size: input.drop.length, text: input.drop }] } });
  else { el('input').value = input.text; el('convert').on.click(); }
  results.push({ output: el('output').value, status: el('status').textContent, cls: el('status').className, download: el('download').download });
};
JSON.parse(fs.readFileSync(inputsFile, 'utf8')).forEach(run);
run({ text: results[0].output });
process.stdout.write(JSON.stringify(results));
";

        /// <summary>
        /// Writes the harness and the serialized inputs into the game folder, runs node on them,
        /// and returns one result per input plus one for the paste-back at the end. Stderr is read
        /// asynchronously while stdout is read to the end, so neither pipe fills and blocks node. A
        /// non-zero exit fails the test with node's error text.
        /// </summary>
        static JsonElement[] Convert(string game, string html, params object[] inputs)
        {
            string harness = Path.Combine(game, "harness.js"), input = Path.Combine(game, "inputs.json");
            File.WriteAllText(harness, Harness);
            File.WriteAllText(input, JsonSerializer.Serialize(inputs));
            var psi = new ProcessStartInfo("node") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (string a in new[] { harness, html, input }) psi.ArgumentList.Add(a);
            using Process p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            string stdout = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, "node: " + err.Result);
            return JsonDocument.Parse(stdout).RootElement.EnumerateArray().ToArray();
        }

        static string S(JsonElement r, string field) => r.GetProperty(field).GetString();

        [Fact]
        public void V1JsonBecomesV2TextWithThisInstallsCodebook()
        {
            // Drops the last two characters of Play.Turned and appends a comma, the text Play.O
            // gives for "Lamp Ω" and a closing ]}, so the input carries a non-ASCII local name.
            string v1 = Play.Turned.Substring(0, Play.Turned.Length - 2) + ",\n" + Play.O("Lamp Ω", 101f, 50f) + "]}";
            string game = Play.NewGame("AskOnLevelLoad = false\nActiveLevelFile = conv.repo", ("v1.repo", v1));
            string load = HostRun.Run(game, "frames 5");
            // The v2 header checked below must repeat the eight-hex-digit codebook and the prefab
            // count captured here.
            Match codebook = Regex.Match(load, @"Converter written: (.+) \(codebook ([0-9a-f]{8}), (\d+) prefabs\)");
            Assert.True(codebook.Success, load);

            // Four inputs: the v1 text pasted, the same text dropped as old.repo, a v2 header with
            // another codebook, and truncated JSON. The harness adds r[4] by pasting r[0]'s output
            // back.
            JsonElement[] r = Convert(game, codebook.Groups[1].Value, new { text = v1 }, new { drop = v1, name = "old.repo" },
                new { text = "REPO2 0badc0de 3\n@ 0 0 0 0 0 0 1000 1000 1000\n" }, new { text = "{\"objects\": [" });

            string v2 = S(r[0], "output");
            string[] lines = v2.Split('\n');
            Assert.Equal($"REPO2 {codebook.Groups[2].Value} {codebook.Groups[3].Value}", lines[0]);
            Assert.Equal("L\tLamp Ω", lines[1]);
            Assert.Equal(13, lines.Length);   // header, local names, ten objects, and after the last newline nothing
            Play.Has(v2, "\n@ 9500 0 4900 0 900 0 1000 1000 1000\n", "\nl0 10100 0 5000 0 0 0 1000 1000 1000\n");
            Assert.Equal("Converted 10 objects (1 local names). Download the converted file and put it in your Levels folder.", S(r[0], "status"));
            Assert.Equal("ok", S(r[0], "cls"));
            Assert.Equal(v2, S(r[1], "output"));
            Assert.Equal("old.repo", S(r[1], "download"));
            Assert.StartsWith("Conversion failed: This file is already v2, but with a different codebook (REPO2 0badc0de 3).", S(r[2], "status"));
            Assert.StartsWith("Conversion failed: ", S(r[3], "status"));
            Assert.Equal("err", S(r[3], "cls"));
            Assert.StartsWith("Already in v2 format (same codebook).", S(r[4], "status"));
            Assert.Equal(v2, S(r[4], "output"));

            // The converted file plays as the v1 file it came from.
            File.WriteAllText(Path.Combine(HostRun.LevelsDir(game), "conv.repo"), v2);
            // The first run plays conv.repo as the active level and the second plays v1.repo
            // picked from the menu, so the first and second "run" parts hold the converted and
            // original results.
            string output = HostRun.Run(game, "run", "menu lobby", "press Select Repo Level", "press v1.repo", "run");

            Assert.DoesNotContain("does not match this install", output);
            string conv = Play.Part(output, "run"), orig = Play.Part(output, "run", 2);
            Assert.Contains("Custom level plan applied: conv.repo (4 modules, 2 props, 1 spawn points, grid 4x2)", conv);
            Assert.Contains("Custom level plan applied: v1.repo (4 modules, 2 props, 1 spawn points, grid 4x2)", orig);
            // Equal module lists show that the conversion kept the layout itself, not just the
            // counts in the summary lines.
            Assert.Equal(Play.Modules(orig), Play.Modules(conv));
            Play.Has(conv, "Item Cart Small [item] pos (0.00, 0.00, 8.00) rot (0, 0, 0) scale (2.00, 2.00, 2.00)", "pos (1.00, 0.00, -5.00) yaw 0");
        }
    }
}
