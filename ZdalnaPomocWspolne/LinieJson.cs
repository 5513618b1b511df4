/*
 * Defines the control message and frames it as one UTF-8 JSON object per line, ending with '\n'.
 * Each send is a single write plus a flush. Each receive reads one line.
 */
using System.Buffers;
using System.IO;
using System.Text.Json;

namespace ZdalnaPomoc.Wspolne;

/// <summary>
/// Wiadomość techniczna wysyłana liniami w formacie JSON (UTF-8).
/// </summary>
public sealed class Komunikat
{
    public string T { get; set; } = "";
    public string? Pin { get; set; }
    public string? Nazwa { get; set; }
    public string? Odcisk { get; set; }
    public string? Token { get; set; }
    public string? Blad { get; set; }
    public int Port { get; set; }
    public string? AdresPubliczny { get; set; }
    public int PortPubliczny { get; set; }
    public string[]? Adresy { get; set; }
}

/// <summary>
/// Linie JSON w połączeniu TCP z serwerem pośredniczącym.
/// </summary>
public static class LinieJson
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Null fields are left out on
    /// write.
    /// </summary>
    public static readonly JsonSerializerOptions Opcje = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public static async Task WyslijAsync(Stream s, Komunikat k, CancellationToken ct)
    {
        var bajty = JsonSerializer.SerializeToUtf8Bytes(k, Opcje);
        var bufor = new byte[bajty.Length + 1];
        bajty.CopyTo(bufor, 0);
        // The newline goes into the same buffer, so a message leaves in one write.
        bufor[^1] = (byte)'\n';
        await s.WriteAsync(bufor, ct);
        await s.FlushAsync(ct);
    }

    public static async Task<Komunikat?> OdbierzAsync(Stream s, CancellationToken ct)
    {
        var bufor = new byte[8192];
        // Reads one byte at a time so nothing past the newline is consumed. Bytes that follow the
        // line stay in the stream for the next reader.
        byte[] bajt = new byte[1];
        int n = 0;
        while (true)
        {
            int r = await s.ReadAsync(bajt, ct);
            // End of stream returns null even if part of a line was already read.
            if (r == 0) 
                return null;
            if (bajt[0] == (byte)'\n') 
                break;
            if (n == bufor.Length) 
                throw new InvalidDataException("Zbyt długi komunikat.");
            bufor[n++] = bajt[0];
        }
        // Lines over 8192 bytes throw, and so does a line that deserialises to null, such as
        // "null".
        return JsonSerializer.Deserialize<Komunikat>(bufor.AsSpan(0, n), Opcje)
            ?? throw new InvalidDataException("Pusty komunikat.");
    }
}
