// Stand-in for the NLP server: the JSON API the app's ApiServices/HostServices call (base path /api).
// Speech and image recognition can't be had here: dictation reads the uploaded recording as UTF-8 text,
// an image's text comes from the `tesseract` command (else invalid-image), and extraction finds the form's
// field names and list item names in the text (Extractor), with the forms read from the back-end stand-in's data file.
// Settings (command line or environment): --urls (default http://127.0.0.1:5103), --forms <data file>,
// --program dictation,text,image (buttons the metadata shows), --max-file-size, --max-image-dimension.
// Per user, in memory (NlpState, a singleton a test can read): agreement accepted, opted out, speech prompt, corrections.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Stubs.NlpServer;

public class UserState
{
    public bool Accepted, OptedOut;
    public string SpeechToTextPrompt = "";
    /// <summary>Corrected extractions sent by the app (correct-field-extraction): the user's training data.</summary>
    public ConcurrentQueue<JsonElement> Corrections = new();
}

public class NlpState
{
    public ConcurrentDictionary<string, UserState> Users = new(StringComparer.OrdinalIgnoreCase);
    public ConcurrentDictionary<string, Task<object>> Tasks = new();
}

public static class NlpServerStub
{
    const string Agreement = "<h1>Form-fill assistant</h1><p>Your notes, recordings and photos are sent to the form-fill assistant to fill in your forms, and your corrections are kept to improve it. You can opt out in the settings.</p>";
    const int MinimumNlpVersion = 8;

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Builds the server; a test calls StartAsync on it (args as on the command line, e.g. --urls).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Configuration.AddCommandLine(args, new Dictionary<string, string>
        {
            ["--forms"] = "Forms", ["--program"] = "Program", ["--max-file-size"] = "MaxFileSize", ["--max-image-dimension"] = "MaxImageDimension",
        });
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5103");
        builder.Services.AddSingleton<NlpState>();
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
            o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        });
        var app = builder.Build();
        var config = app.Configuration;
        var state = app.Services.GetRequiredService<NlpState>();
        var formsPath = Path.GetFullPath(config["Forms"] ?? Path.Combine(SourceDir(), Forms.DefaultPath));
        var api = app.MapGroup("/api");

        // The user of the request: the User-ID header, when the Access-Token the identity stand-in issued is its and unexpired.
        UserState User(HttpRequest r, out string user)
        {
            user = r.Headers["User-ID"];
            return TokenUser(r.Headers["Access-Token"]) is { } owner && owner.Equals(user, StringComparison.OrdinalIgnoreCase)
                ? state.Users.GetOrAdd(user, _ => new UserState()) : null;
        }
        object Fail(string error) => new { Success = false, Error = error, UserAgreement = error == "new-agreement" ? Agreement : null };
        string TaskOf(Func<object> work)
        {
            var id = Guid.NewGuid().ToString("N");
            state.Tasks[id] = Task.Run(work);
            return id;
        }
        // Checks shared by extraction: agreement, note, form. Answers an error, or null with the form's fields.
        object Check(UserState u, string formId, string note, out List<FormField> fields)
        {
            fields = null;
            if (!u.Accepted) return Fail("new-agreement");
            if (string.IsNullOrWhiteSpace(note)) return Fail("empty-note");
            return Forms.Load(formsPath).TryGetValue(formId ?? "", out fields) ? null : Fail("form-not-found");
        }

        api.MapPost("/authenticate", (Dictionary<string, string> body) =>
        {
            body.TryGetValue("user_id", out var user);
            body.TryGetValue("access_token", out var token);
            if (string.IsNullOrEmpty(user) || !user.Equals(TokenUser(token), StringComparison.OrdinalIgnoreCase)) return Results.Unauthorized();
            state.Users.GetOrAdd(user, _ => new UserState());
            var old = !int.TryParse(body.GetValueOrDefault("nlp_version"), out var v) || v < MinimumNlpVersion;
            return Results.Json(new { Success = true, Error = old ? "update-app" : null });
        });

        api.MapGet("/get-users-program-metadata", (HttpRequest r) =>
        {
            if (User(r, out _) is not { } u) return Results.Unauthorized();
            var shown = (config["Program"] ?? "dictation,text,image").Split(',', StringSplitOptions.TrimEntries);
            return Results.Json(new
            {
                Success = true,
                u.SpeechToTextPrompt,
                MaxFileSize = int.TryParse(config["MaxFileSize"], out var size) ? size : 6000000,
                MaxImageDimension = int.TryParse(config["MaxImageDimension"], out var dim) ? dim : 4000,
                Program = new { DictationVisible = shown.Contains("dictation"), TextFormFillingVisible = shown.Contains("text"), ImageFormFillingVisible = shown.Contains("image") },
                LanguageModelMetadata = new { FormsConfigured = Forms.Load(formsPath).Keys.ToDictionary(id => id, _ => true) },
            });
        });

        api.MapPost("/note-dictation-service", async (HttpRequest r) =>
        {
            if (User(r, out _) is not { } u) return Results.Unauthorized();
            if (!u.Accepted) return Results.Json(Fail("new-agreement"));
            var form = await r.ReadFormAsync();
            if (form.Files["audio"] is not { } audio) return Results.Json(Fail("unknown-error"));
            using var reader = new StreamReader(audio.OpenReadStream(), Encoding.UTF8);
            var text = (await reader.ReadToEndAsync()).Trim();
            if (text.Length == 0) return Results.Json(Fail("empty-note"));
            return Results.Json(new { Success = true, TaskId = TaskOf(() => new { Success = true, Text = text }) });
        });

        api.MapPost("/extract-fields-from-plaintext", (HttpRequest r, Dictionary<string, string> body) =>
        {
            if (User(r, out _) is not { } u) return Results.Unauthorized();
            var note = body.GetValueOrDefault("note");
            if (Check(u, body.GetValueOrDefault("form_id"), note, out var fields) is { } error) return Results.Json(error);
            return Results.Json(new { Success = true, TaskId = TaskOf(() => new { Success = true, Fields = Extractor.Extract(note, fields) }) });
        });

        api.MapPost("/extract-fields-from-image", async (HttpRequest r) =>
        {
            if (User(r, out _) is not { } u) return Results.Unauthorized();
            var form = await r.ReadFormAsync();
            var formId = JsonDocument.Parse(form["metadata"].ToString() is { Length: > 0 } m ? m : "{}").RootElement.TryGetProperty("form_id", out var id) ? id.GetString() : null;
            if (!u.Accepted) return Results.Json(Fail("new-agreement"));
            var text = form.Files["image"] is { } image ? await Ocr(image) : null;
            if (string.IsNullOrWhiteSpace(text)) return Results.Json(Fail("invalid-image"));
            if (Check(u, formId, text, out var fields) is { } error) return Results.Json(error);
            return Results.Json(new { Success = true, TaskId = TaskOf(() => new { Success = true, Fields = Extractor.Extract(text, fields) }) });
        });

        api.MapPost("/extract-list-service", (HttpRequest r, Dictionary<string, string> body) =>
        {
            if (User(r, out _) is not { } u) return Results.Unauthorized();
            if (!u.Accepted) return Results.Json(Fail("new-agreement"));
            var note = body.GetValueOrDefault("note");
            if (string.IsNullOrWhiteSpace(note)) return Results.Json(Fail("empty-note"));
            var field = Forms.Load(formsPath).Values.SelectMany(f => f).FirstOrDefault(f => f.Id == body.GetValueOrDefault("field_id") && f.DataType == "list");
            if (field == null) return Results.Json(Fail("form-not-found"));
            return Results.Json(new { Success = true, Fields = Extractor.Extract(note, [field with { Name = "" }]) });
        });

        api.MapPost("/correct-field-extraction", (HttpRequest r, Dictionary<string, string> body) =>
        {
            if (User(r, out var user) is not { } u) return Results.Unauthorized();
            if (!u.Accepted) return Results.Json(Fail("new-agreement"));
            var correction = JsonSerializer.SerializeToElement(new
            {
                activity_id = body.GetValueOrDefault("activity_id"), form_id = body.GetValueOrDefault("form_id"),
                dictated_text = body.GetValueOrDefault("dictated_text"), extraction = JsonDocument.Parse(body.GetValueOrDefault("extraction") ?? "null").RootElement,
            });
            u.Corrections.Enqueue(correction);
            app.Logger.LogInformation("Correction from {User}: {Correction}", user, correction);
            return Results.Json(new { Success = true });
        });

        api.MapPost("/update-speech-to-text-prompt", (HttpRequest r, Dictionary<string, string> body) =>
        {
            if (User(r, out _) is not { } u) return Results.Unauthorized();
            u.SpeechToTextPrompt = body.GetValueOrDefault("speech_to_text_prompt") ?? "";
            return Results.Json(new { Success = true });
        });

        api.MapGet("/reset-training-data", (HttpRequest r) =>
        {
            if (User(r, out _) is not { } u) return Results.Unauthorized();
            u.Corrections.Clear();
            return Results.Json(new { Success = true });
        });

        api.MapGet("/accept-user-agreement", (HttpRequest r) =>
        {
            if (User(r, out _) is not { } u) return Results.Unauthorized();
            (u.Accepted, u.OptedOut) = (true, false);
            return Results.Json(new { Success = true });
        });

        // Opting out withdraws the agreement and drops the user's training data.
        api.MapGet("/opt-out-ffa", (HttpRequest r) =>
        {
            if (User(r, out _) is not { } u) return Results.Unauthorized();
            (u.Accepted, u.OptedOut) = (false, true);
            u.Corrections.Clear();
            return Results.Json(new { Success = true });
        });

        api.MapGet("/view-user-agreement", (HttpRequest r) =>
            User(r, out _) is null ? Results.Unauthorized() : Results.Json(new { Success = true, UserAgreement = Agreement }));

        api.MapGet("/task-result", (HttpRequest r, string task_id) =>
        {
            if (User(r, out _) is null) return Results.Unauthorized();
            if (!state.Tasks.TryGetValue(task_id ?? "", out var task)) return Results.Json(new { Ready = true, Successful = false, Value = "unknown task" });
            if (!task.IsCompleted) return Results.Json(new { Ready = false, Successful = false });
            state.Tasks.TryRemove(task_id, out _);
            return Results.Json(task.IsCompletedSuccessfully
                ? new { Ready = true, Successful = true, Value = task.Result }
                : new { Ready = true, Successful = false, Value = (object)task.Exception?.InnerException?.Message });
        });

        return app;
    }

    /// <summary>The preferred_username of an unexpired token from the identity stand-in (an unsigned JWT), or null.</summary>
    static string TokenUser(string token)
    {
        try
        {
            var part = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
            var claims = JsonDocument.Parse(Convert.FromBase64String(part.PadRight(part.Length + (4 - part.Length % 4) % 4, '='))).RootElement;
            return claims.GetProperty("exp").GetInt64() > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? claims.GetProperty("preferred_username").GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>The text of a picture from Debian's tesseract, or null where it isn't installed or reads nothing.</summary>
    static async Task<string> Ocr(IFormFile image)
    {
        var file = Path.GetTempFileName();
        try
        {
            await using (var s = File.Create(file)) await image.CopyToAsync(s);
            using var p = Process.Start(new ProcessStartInfo("tesseract", [file, "stdout"]) { RedirectStandardOutput = true, RedirectStandardError = true });
            var text = await p.StandardOutput.ReadToEndAsync();
            await p.WaitForExitAsync();
            return p.ExitCode == 0 ? text : null;
        }
        catch (System.ComponentModel.Win32Exception) { return null; }
        finally { File.Delete(file); }
    }

    static string SourceDir([CallerFilePath] string path = "") => Path.GetDirectoryName(path);
}
