using ProxySwitcher.Core;

namespace ProxySwitcher.Core.Tests;

public class DiagnosticLogTests
{
    [Fact]
    public void RegisteredSecretsNeverReachTheLogOrTheState()
    {
        using var folder = new StoreTestFolder();
        using var log = new DiagnosticLog(folder.Path);
        log.RegisterSecret("");
        log.RegisterSecret("hunter2");
        log.RegisterSecret("user:hunter2");
        log.RegisterSecret("пароль+\"s\\&<1>'");
        log.Write("session.status", "Вход user:hunter2\nподделка");
        log.Exception("session.fail", new IOException("пароль hunter2"));
        log.CoreLine("broker", "auth hunter2");
        log.WriteState(new { status = "hunter2 ok пароль+\"s\\&<1>'" });
        Assert.True(log.IsAvailable);
        Assert.Equal("x *** y", log.Redact("x hunter2 y"));
        var text = File.ReadAllText(log.CurrentFilePath);
        Assert.DoesNotContain("hunter2", text);
        Assert.Equal(3, File.ReadAllLines(log.CurrentFilePath).Length);
        Assert.Contains("***", File.ReadAllText(log.StatePath));
        Assert.DoesNotContain("hunter2", File.ReadAllText(log.StatePath));
        Assert.Equal("*** ok ***", System.Text.Json.JsonDocument.Parse(File.ReadAllText(log.StatePath))
            .RootElement.GetProperty("status").GetString());
    }

    [Fact]
    public void AnUnwritableFolderMakesTheLogUnavailableWithoutThrowing()
    {
        var file = Path.GetTempFileName();
        try
        {
            using var log = new DiagnosticLog(Path.Combine(file, "diagnostics"));
            log.Write("application.start", "нет папки");
            Assert.False(log.IsAvailable);
        }
        finally { File.Delete(file); }
    }
}
