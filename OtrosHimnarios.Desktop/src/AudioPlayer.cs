/*
 * A single shared player wraps WPF's MediaPlayer around a queue of tracks. Starting a track goes
 * through OpenCurrent and OpenAsync, which download a non-local track to a kept or temporary file
 * before opening it. The player's opened, ended and failed events then record the real duration,
 * advance the queue or close the service. An open counter lets a download or error that belongs to
 * a replaced track be dropped. State changes go out through Broadcast with the track involved, and
 * with null after closing.
 */
using System.IO;
using System.Windows.Media;
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Desktop;

/// <summary>
/// Plays the hymn audio: local-first (bundled or downloaded audio), falling back to the remote URL,
/// with the fallback URL as last resort.
/// </summary>
public sealed class AudioPlayer
{
    private static AudioPlayer? _instance;
    public static AudioPlayer Instance => _instance ??= new AudioPlayer();

    public event Action<AudioEvent, AudioTrack?>? Broadcast;

    private readonly MediaPlayer _player = new();
    private readonly List<AudioTrack> _queue = [];
    /// <summary>
    /// -1 means no track is current; Current then returns null, as it does for any index outside
    /// the queue.
    /// </summary>
    private int _currentIndex = -1;
    /// <summary>
    /// True from the start of an open until MediaOpened or a failure; SeekTo is ignored meanwhile.
    /// </summary>
    private bool _opening;
    /// <summary>
    /// Bumped by each open and by CloseService. An async continuation compares its captured value
    /// with this one to learn whether a newer open or a close superseded it.
    /// </summary>
    private int _openNumber;
    private CancellationTokenSource? _fetch;

    private AudioPlayer()
    {
        _player.MediaOpened += OnMediaOpened;
        _player.MediaEnded += OnMediaEnded;
        _player.MediaFailed += OnMediaFailed;
    }

    public bool IsPlaying { get; private set; }
    public bool IsRunning { get; private set; }
    public bool IsRandomPlaying { get; set; }
    public bool IsSequentialPlaying { get; set; }
    public bool PlayingQueue => _queue.Count > 1;
    public IReadOnlyList<AudioTrack> Queue => _queue;
    public int CurrentIndex => _currentIndex;
    public AudioTrack? Current => _currentIndex < 0 || _currentIndex >= _queue.Count ? null : _queue[_currentIndex];

    /// <summary>Milliseconds, read directly from the player.</summary>
    public double PositionMs => IsPlaying ? _player.Position.TotalMilliseconds : 0;
    /// <summary>
    /// Uses the player's duration once it is known, otherwise the track's stored duration,
    /// otherwise 0.
    /// </summary>
    public double DurationMs => IsPlaying && _player.NaturalDuration.HasTimeSpan
        ? _player.NaturalDuration.TimeSpan.TotalMilliseconds
        : Current?.DurationMs ?? 0;

    /// <summary>
    /// Matches both the number and the current hymnal, since the same number can exist in different
    /// hymnals.
    /// </summary>
    public bool IsPlayingHymn(Himno him) =>
        IsPlaying && Current?.Identifier == him.NumeroHimno && Current.HymnalId == AppServices.Hymnal.Id;

    public double Volume
    {
        get => _player.Volume;
        set => _player.Volume = Math.Clamp(value, 0, 1);
    }

    /// <summary>Replaces the queue with the given tracks without starting playback.</summary>
    public void SetQueue(IEnumerable<AudioTrack> tracks)
    {
        _queue.Clear();
        _queue.AddRange(tracks);
        // Nothing is current until StartPlayingQueue picks an index.
        _currentIndex = -1;
    }

    public void StartPlayingQueue(int startIndex = 0)
    {
        if (_queue.Count == 0) return;
        // The index is clamped into the queue: with 3 tracks, 7 becomes 2 and -1 becomes 0.
        _currentIndex = Math.Clamp(startIndex, 0, _queue.Count - 1);
        OpenCurrent();
    }

    public void PlaySingle(AudioTrack track)
    {
        IsRandomPlaying = false;
        IsSequentialPlaying = false;
        SetQueue([track]);
        StartPlayingQueue();
    }

    private void OpenCurrent()
    {
        var track = Current;
        if (track == null)
        {
            // With no current track the service closes, which also clears the queue.
            CloseService();
            return;
        }

        if (string.IsNullOrEmpty(track.Source))
        {
            // A track with no source is reported as an error and skipped, or playback closes if it
            // was the last track.
            Broadcast?.Invoke(AudioEvent.Error, track);
            MoveNextOrClose();
            return;
        }

        // Not awaited; OpenAsync catches its own failures.
        _ = OpenAsync(track);
    }

    private async Task OpenAsync(AudioTrack track)
    {
        var number = ++_openNumber; // invalidates the previous track's fetch/open continuation
        // Cancels the previous track's download so it stops using the network.
        _fetch?.Cancel();
        _fetch = null;
        try
        {
            _opening = true;
            // The old media is released first. IsPlaying and IsRunning are set before any
            // download, so the UI shows the track as active while it is being fetched.
            _player.Stop();
            _player.Close();
            IsPlaying = true;
            IsRunning = true;
            Broadcast?.Invoke(AudioEvent.StateChanged, track);

            // Keep the downloaded copy when the preference allows it; otherwise stream through
            // the shared cache.
            var local = track.LocalPath;
            if (!track.IsLocal)
            {
                var cts = new CancellationTokenSource();
                _fetch = cts;
                local = await FetchAsync(track, cts.Token);
                if (number != _openNumber) return; // a newer track was opened while downloading
            }
            _player.Open(new Uri(local, UriKind.Absolute));
            // IsRunning can have been cleared by OnPause during the download, because IsPlaying
            // was already true at that point.
            if (IsRunning) _player.Play();
            else _player.Pause(); // the download finished after the user paused
        }
        catch (Exception)
        {
            // A failure from a superseded open is dropped. Otherwise it is handled like a player
            // failure, and OnMediaFailed does not read its null args.
            if (number != _openNumber) return;
            OnMediaFailed(this, null!);
        }
    }

    private static async Task<string> FetchAsync(AudioTrack track, CancellationToken cancellation)
    {
        // The download is kept only when the setting allows it and the track has a known local
        // destination; otherwise it goes to a temporary cache.
        var keep = AppServices.Settings.DownloadAudioOnPlay && !string.IsNullOrEmpty(track.ExpectedLocalPath);

        // Temporary names come from the URL path with slashes turned into dashes, so
        // "/audio/es/12.mp3" becomes "audio-es-12.mp3" under the temp folder's stream subfolder.
        static string CachePath(string url, AudioTrack track, bool keep) => keep
            ? track.ExpectedLocalPath!
            : Path.Combine(Path.GetTempPath(), "OtrosHimnariosAdventistas", "stream",
                new Uri(url).AbsolutePath.TrimStart('/').Replace('/', '-'));

        var path = CachePath(track.RemoteUrl!, track, keep);
        // A file already on disk is reused with no download.
        if (!File.Exists(path))
        {
            // If the main URL fails for any reason other than cancellation and a fallback exists,
            // the fallback is fetched to its own cache path. Cancellation and fallback failures
            // propagate to OpenAsync.
            try
            {
                await DownloadService.DownloadFileAsync(track.RemoteUrl!, path, null, cancellation);
            }
            catch (Exception) when (!cancellation.IsCancellationRequested && !string.IsNullOrEmpty(track.FallbackUrl))
            {
                path = CachePath(track.FallbackUrl!, track, keep);
                if (!File.Exists(path))
                    await DownloadService.DownloadFileAsync(track.FallbackUrl!, path, null, cancellation);
            }
        }
        // Only a kept download is stored on the track; a temporary path is returned but not
        // recorded.
        if (keep) track.LocalPath = path;
        return path;
    }

    private void OnMediaOpened(object? sender, EventArgs e)
    {
        _opening = false;
        // Compressed formats (MP3) only report the real duration once opened — fix the track so
        // the player bar and the position slider cover the whole hymn.
        if (Current is { } track && _player.NaturalDuration.HasTimeSpan)
            track.DurationMs = _player.NaturalDuration.TimeSpan.TotalMilliseconds;
        Broadcast?.Invoke(AudioEvent.Ready, Current);
    }

    private void OnMediaEnded(object? sender, EventArgs e)
    {
        var track = Current;
        IsRunning = false;
        Broadcast?.Invoke(AudioEvent.Finished, track);
        // Advances to the next track, or closes after the last one.
        MoveNextOrClose();
    }

    private void OnMediaFailed(object? sender, ExceptionEventArgs e)
    {
        _opening = false;
        var track = Current;
        IsPlaying = false;
        IsRunning = false;
        Broadcast?.Invoke(AudioEvent.Error, track);
        // In a queue a failed track is skipped; a single track closes the service.
        if (_queue.Count > 1) MoveNextOrClose();
        else CloseService();
    }

    private void MoveNextOrClose()
    {
        if (_currentIndex + 1 < _queue.Count)
        {
            _currentIndex++;
            OpenCurrent();
        }
        else CloseService();
    }

    public void OnPlay()
    {
        // Does nothing when no track is loaded.
        if (!IsPlaying) return;
        _player.Play();
        IsRunning = true;
        Broadcast?.Invoke(AudioEvent.StateChanged, Current);
    }

    public void OnPause()
    {
        if (!IsPlaying) return;
        _player.Pause();
        IsRunning = false;
        Broadcast?.Invoke(AudioEvent.StateChanged, Current);
    }

    public void TogglePlayPause()
    {
        if (IsRunning) OnPause();
        else OnPlay();
    }

    public void SeekTo(double milliseconds)
    {
        // Seeking is ignored until the media has opened, because the player has nothing to
        // position yet.
        if (!IsPlaying || _opening) return;
        var duration = DurationMs;
        // With a 180000 ms duration, a seek to 200000 becomes 180000. With an unknown duration of
        // 0, only negative values are clamped, to 0.
        if (duration > 0) milliseconds = Math.Clamp(milliseconds, 0, duration);
        _player.Position = TimeSpan.FromMilliseconds(Math.Max(0, milliseconds));
    }

    public void Next()
    {
        // On the last track Next does nothing, unlike MoveNextOrClose, which closes.
        if (_currentIndex + 1 < _queue.Count)
        {
            _currentIndex++;
            OpenCurrent();
        }
    }

    public void Previous()
    {
        if (_currentIndex > 0)
        {
            _currentIndex--;
            OpenCurrent();
        }
    }

    public void CloseService()
    {
        // StateChanged is sent only if something was playing, but Closed is sent on every call.
        var wasPlaying = IsPlaying;
        _openNumber++; // invalidates any in-flight fetch/open continuation before stopping
        _fetch?.Cancel();
        _fetch = null;
        try
        {
            _player.Stop();
            _player.Close();
        }
        catch (Exception) { }
        IsPlaying = false;
        IsRunning = false;
        IsRandomPlaying = false;
        IsSequentialPlaying = false;
        _opening = false;
        _queue.Clear();
        _currentIndex = -1;
        if (wasPlaying) Broadcast?.Invoke(AudioEvent.StateChanged, null);
        Broadcast?.Invoke(AudioEvent.Closed, null);
    }

    /// <summary>Builds tracks for a list of hymns (e.g. a program, or the whole hymnal).</summary>
    public static List<AudioTrack> TracksFor(IEnumerable<Himno> hymns, string audioType) =>
        hymns.Select(h => AudioTrack.For(h, audioType, AppServices.Files)).ToList();

}
