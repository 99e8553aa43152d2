/*
 * Launches the built WhiteHat.exe under Mono in smoke mode, with WHITEHAT_DATA_DIR pointing at a
 * fresh temp folder that a test may fill first. The tests then check the exit code and the files
 * the run writes into that folder. Run returns the folder, and Result unwraps smoke-result.json
 * for the assertions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

// Starts the built WhiteHat.exe under Mono in smoke mode, as a user would, each run with its own
// empty data folder, and reads what the run leaves there.
public class SmokeTests {
    /// <summary>
    /// Four levels up from the test output folder is taken as the repository root, where both the
    /// exe and src/site are found.
    /// </summary>
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

    /// <summary>
    /// prepare gets the empty folder before launch, so a test can place files the app will meet on
    /// start.
    /// </summary>
    static (string dir, int exitCode) Run(Action<string>? prepare = null) {
        string dir = Path.Combine(Path.GetTempPath(), "whitehat-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir); prepare?.Invoke(dir);
        var start = new ProcessStartInfo("mono", new[] { Path.Combine(Repo, "src/bin/Debug/net48/WhiteHat.exe"), "--smoke-test" });
        start.Environment["WHITEHAT_DATA_DIR"] = dir;
        using var process = Process.Start(start)!;
        // Waits at most 120 000 ms; a run still open then is killed and fails the test instead of
        // hanging it.
        if (!process.WaitForExit(120_000)) { process.Kill(); Assert.Fail("WhiteHat did not close"); }
        return (dir, process.ExitCode);
    }

    // The script's result comes back JSON-encoded, so the file holds the result JSON as a JSON string.
    static JsonElement Result(string dir) => JsonDocument.Parse(JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "smoke-result.json"))).RootElement.GetString()!).RootElement;

    [Fact] public void SmokeRunShowsTheBundledSite() {
        var (dir, exitCode) = Run();
        Assert.Equal(0, exitCode);
        Assert.False(File.Exists(Path.Combine(dir, "smoke-error.txt")));
        Assert.True(File.Exists(Path.Combine(dir, "app-0505fd20e5ad/site/index.html")));
        Assert.True(File.Exists(Path.Combine(dir, "app-0505fd20e5ad/Microsoft.Web.WebView2.WinForms.dll")));
        string page = File.ReadAllText(Path.Combine(Repo, "src/site/index.html"));
        var result = Result(dir);
        // The expected title is the text inside the first <title> element of src/site/index.html.
        Assert.Equal(Regex.Match(page, "<title>(.*)</title>").Groups[1].Value, result.GetProperty("title").GetString());
        foreach (string key in new[] { "hero", "leaderboard", "storage", "offline" }) Assert.True(result.GetProperty(key).GetBoolean(), key);
        // concepts must equal the number of class="path-card" occurrences in the page source.
        Assert.Equal(Regex.Matches(page, "class=\"path-card\"").Count, result.GetProperty("concepts").GetInt32());
        // 0x89 'P' 'N' 'G' is the PNG signature, so desktop.png must start as a PNG image.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(Path.Combine(dir, "desktop.png"))[..4]);
        Assert.Contains("Asset https://whitehat.example/index.html", File.ReadAllText(Path.Combine(dir, "smoke-log.txt")));
    }

    /// <summary>
    /// A seeded index.html must be shown in place of the bundled one, so its title comes back and
    /// hero is false.
    /// </summary>
    [Fact] public void FileAlreadyOnDiskIsKept() {
        var (dir, exitCode) = Run(d => {
            Directory.CreateDirectory(Path.Combine(d, "app-0505fd20e5ad/site"));
            File.WriteAllText(Path.Combine(d, "app-0505fd20e5ad/site/index.html"), "<title>Kept</title><p>Leaderboard</p>");
        });
        Assert.Equal(0, exitCode);
        var result = Result(dir);
        Assert.Equal("Kept", result.GetProperty("title").GetString());
        Assert.False(result.GetProperty("hero").GetBoolean());
    }

    [Fact] public void FailedStartWritesTheError() {
        // A folder sitting where index.html belongs makes startup fail, which must give exit code
        // 1 and write smoke-error.txt.
        var (dir, exitCode) = Run(d => Directory.CreateDirectory(Path.Combine(d, "app-0505fd20e5ad/site/index.html")));
        Assert.Equal(1, exitCode);
        Assert.True(File.Exists(Path.Combine(dir, "smoke-error.txt")));
    }
}
