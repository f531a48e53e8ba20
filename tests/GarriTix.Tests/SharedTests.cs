using System.Text;
using GarriTix.Agent.Shared.Ipc;
using GarriTix.Agent.Shared.Log;
using GarriTix.Agent.Shared.Models;
using Serilog.Events;
using Serilog.Parsing;
using Xunit;

namespace GarriTix.Tests;

public class FramingTests
{
    private static MemoryStream Frame(int length, byte[]? body = null)
    {
        var s = new MemoryStream();
        // A 4-byte length in host byte order; with no body the stream ends right after it.
        s.Write(BitConverter.GetBytes(length));
        if (body != null) s.Write(body);
        s.Position = 0;
        return s;
    }

    [Fact]
    public async Task A_policy_response_comes_back_whole()
    {
        var sent = new GetPolicyResponse(new VariablesManifest(1, 0, 1, "http://b", "http://m", 30, "AVAILABLE", true, "/d", "/p", "/desk", "/start"));
        var s = new MemoryStream();
        await Framing.WriteAsync(s, sent, CancellationToken.None);
        s.Position = 0;
        var read = Assert.IsType<GetPolicyResponse>(await Framing.ReadAsync<ServerResponse>(s, CancellationToken.None));
        Assert.Equal(sent.Config, read.Config);
        Assert.True(read.Ok);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(8 * 1024 * 1024 + 1)]
    public async Task A_length_of_zero_or_over_8_MiB_is_refused(int length)
    {
        // No body follows, so the refusal has to come from the length alone.
        await Assert.ThrowsAsync<InvalidDataException>(() => Framing.ReadAsync<ServerRequest>(Frame(length), CancellationToken.None));
    }

    [Fact]
    public async Task An_unknown_kind_is_refused()
    {
        // Valid JSON, so only the unknown Kind value can cause the refusal.
        var body = Encoding.UTF8.GetBytes("{\"Kind\":\"Nope\"}");
        await Assert.ThrowsAsync<NotSupportedException>(() => Framing.ReadAsync<ServerRequest>(Frame(body.Length, body), CancellationToken.None));
    }
}

public class CmTraceFormatterTests
{
    private static string Format(LogEventLevel level, string text, string? source)
    {
        var props = source == null ? new List<LogEventProperty>() : new() { new("SourceContext", new ScalarValue(source)) };
        // A fixed UTC time keeps the expected time and date attributes stable.
        var evt = new LogEvent(new DateTimeOffset(2026, 3, 4, 5, 6, 7, TimeSpan.Zero), level, null, new MessageTemplateParser().Parse(text), props);
        var w = new StringWriter();
        new CmTraceFormatter().Format(evt, w);
        return w.ToString();
    }

    [Fact]
    public void Writes_one_cmtrace_line_with_type_component_and_crlf()
    {
        var line = Format(LogEventLevel.Error, "first\nsecond", "My.Component");
        // The "\n" in the message is written as CRLF. Error maps to type 3, Warning to 2 and
        // Information to 1, and a missing SourceContext falls back to "GarriTix".
        Assert.StartsWith("<![LOG[first\r\nsecond]LOG]!><time=\"05:06:07.0000000\" date=\"03-04-2026\" component=\"My.Component\" context=\"\" type=\"3\"", line);
        Assert.EndsWith("\">\r\n", line);
        Assert.Contains("type=\"2\"", Format(LogEventLevel.Warning, "w", null));
        Assert.Contains("component=\"GarriTix\" context=\"\" type=\"1\"", Format(LogEventLevel.Information, "i", null));
    }
}
