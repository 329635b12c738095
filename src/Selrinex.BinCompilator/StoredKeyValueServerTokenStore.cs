namespace Selrinex.BinCompilator;

internal sealed record SelrinexConnection(string Origin, string UploadUrl);

internal sealed record SelrinexSavedAuthorization(SelrinexConnection Connection, string Token)
{
    /// <summary>Prints only the connection, so the token stays out of logs.</summary>
    public override string ToString() => "SelrinexSavedAuthorization(" + Connection.Origin + ")";
}

/// <summary>A message for the user about what they entered or chose.</summary>
internal sealed class UserInputException(string message) : Exception(message);

/// <summary>The saved SELRINEX authorization as key=value lines in one file of the given directory.</summary>
internal sealed class StoredKeyValueServerTokenStore(string directory) : IDisposable
{
    private readonly string file = Path.Combine(directory, "selrinex-authorization.txt");

    internal SelrinexSavedAuthorization? Load()
    {
        if (!File.Exists(file)) return null;
        var values = File.ReadAllLines(file).Select(line => line.Split(['='], 2)).Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => pair[1]);
        return values.TryGetValue("origin", out var origin) && values.TryGetValue("uploadUrl", out var upload) && values.TryGetValue("token", out var token)
            ? new SelrinexSavedAuthorization(new SelrinexConnection(origin, upload), token) : null;
    }

    internal void Save(SelrinexSavedAuthorization saved)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllLines(file, ["origin=" + saved.Connection.Origin, "uploadUrl=" + saved.Connection.UploadUrl, "token=" + saved.Token]);
    }

    internal void Clear() => File.Delete(file);

    /// <summary>Nothing stays open between calls.</summary>
    public void Dispose() { }
}

internal static class ServerTokenCliCommand
{
    /// <summary>
    /// --setToken &lt;token&gt; --origin &lt;SELRINEX address&gt; --upload-url &lt;full upload URL&gt;; returns
    /// the line to print, which names what is missing or refused when nothing was saved.
    /// </summary>
    internal static string ConfigureFromArguments(string[] args, StoredKeyValueServerTokenStore store)
    {
        string? Value(string name)
        {
            var at = Array.IndexOf(args, name);
            return at >= 0 && at + 1 < args.Length && !args[at + 1].StartsWith("--", StringComparison.Ordinal) ? args[at + 1] : null;
        }
        var missing = new[] { "--setToken", "--origin", "--upload-url" }.FirstOrDefault(name => Value(name) is null);
        if (missing != null) return "SELRINEX token not saved: " + missing + " needs a value. Use --setToken <token> --origin <SELRINEX address> --upload-url <full upload URL>.";
        var connection = new SelrinexConnection(Value("--origin")!, Value("--upload-url")!);
        try { SelrinexUploadClient.ValidateConnection(connection); }
        catch (UserInputException error) { return "SELRINEX token not saved: " + error.Message; }
        store.Save(new SelrinexSavedAuthorization(connection, Value("--setToken")!));
        return "SELRINEX token saved for " + connection.Origin + ".";
    }
}
