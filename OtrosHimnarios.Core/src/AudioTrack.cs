namespace OtrosHimnarios.Core;

/// <summary>
/// One playable audio file - name, identity, where it lives when downloaded, and
/// the stream used when it is not.
/// </summary>
public sealed class AudioTrack
{
    /// <summary>Set once the file is downloaded; playback then uses it.</summary>
    public string? LocalPath { get; set; }

    /// <summary>The stream URL, used until the file is downloaded.</summary>
    public string? RemoteUrl { get; set; }

    /// <summary>
    /// The next few members are plain data, copied in by For with no checks.
    /// </summary>
    public string Title { get; set; } = "";

    public string Identifier { get; set; } = "";

    /// <summary>
    /// -1 means no hymn index has been assigned.
    /// </summary>
    public int Index { get; set; } = -1;

    /// <summary>The hymnal this file belongs to.</summary>
    public string HymnalId { get; set; } = "";

    /// <summary>Where the downloaded file goes.</summary>
    public string ExpectedLocalPath { get; set; } = "";

    /// <summary>When the track streams at MQ, the HQ stream to fall back on; null otherwise.</summary>
    public string? FallbackUrl { get; set; }

    /// <summary>The file's length in milliseconds.</summary>
    public double DurationMs { get; set; }

    /// <summary>
    /// Emptiness of LocalPath, not file existence, decides local playback.
    /// </summary>
    public bool IsLocal => !string.IsNullOrEmpty(LocalPath);

    /// <summary>Where the audio actually comes from right now, for logging.</summary>
    public string Source => IsLocal ? LocalPath! : (RemoteUrl ?? "");

    /// <summary>One hymn file, with its local and remote sources.</summary>
    public static AudioTrack For(Himno him, string audioType, LocalFiles files)
    {
        // Quality is read once and used for both the main URL and the choice of fallback, so the
        // two always agree.
        var hymnal = files.Hymnal;
        string quality = files.StreamQuality(audioType);
        return new AudioTrack
        {
            Title = him.TituloHimno,
            Identifier = him.NumeroHimno,
            Index = him.Index,
            HymnalId = hymnal.Id,
            ExpectedLocalPath = files.AudioPath(him, audioType),
            RemoteUrl = ServerPaths.AudioStreamUrl(hymnal, audioType, him, quality),
            // An MQ stream falls back to the HQ one, never to LQ.
            FallbackUrl = quality == "MQ"
                ? ServerPaths.AudioStreamUrl(hymnal, audioType, him, "HQ") : null,
            LocalPath = files.StoredAudioPath(him, audioType),
        };
    }
}
