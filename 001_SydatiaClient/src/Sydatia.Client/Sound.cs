/*
 * Plays sound effects and a looping music track through one NAudio output. Load runs on a
 * background task, decodes wav resources to mono float clips and publishes them in clips; until
 * then Play does nothing. Play picks a clip variant and wraps it in a Voice on Mixer. Mixer goes
 * through Master volume, is summed with Music in Output, then passes through Limiter into a
 * WaveOutEvent. Limiter's Read, on the audio thread, sets ducked whenever a stinger voice is live,
 * and other voices ease to half level. A device error disposes the output and, one second later,
 * reopens it unless Close was called.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Sydatia.Client;

internal static class Sound
{
    public const int LeadMs = 70;         // задержка вывода в мс: PlayLater запускает звук на столько раньше
    private const int Rate = 44100;
    private const int MaxVoices = 6;
    private const int MinGapMs = 40;
    private const int FadeLen = 1323;     // 30 мс затухания
    /// <summary>
    /// Static field initializers run before this body, so Output, Master and Music already exist
    /// here although declared below.
    /// </summary>
    static Sound()
    {
        Output.AddMixerInput(Master);
        Output.AddMixerInput(Music);
        ApplyVolume();
        Start();
        Task.Run(Load);
    }
    private static readonly WaveFormat Format =
        WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2);
    private static readonly MixingSampleProvider Mixer = new(Format) { ReadFully = true };
    private static readonly VolumeSampleProvider Master = new(Mixer);
    private static readonly MusicLoop Music = new();
    private static readonly MixingSampleProvider Output = new(Format) { ReadFully = true };
    private static readonly List<Voice> Voices = [];
    /// <summary>
    /// Written by Limiter on the audio thread and read by every Voice.
    /// </summary>
    private static volatile bool ducked;
    /// <summary>
    /// Stays null until Load finishes; assigned once as a whole dictionary.
    /// </summary>
    private static volatile Dictionary<Sfx, (string Name, float[] Data)[]>? clips;
    private static readonly Dictionary<Sfx, int> lastClip = []; // последний индекс выбранного клипа. Если записей больше одной, запрещаем выбирать его же снова.
    private static readonly Dictionary<Sfx, long> lastAt = [];
    private static readonly Random R = new();
    private static WaveOutEvent? output;
    private static bool closed;
    private static bool errorLogged;

    private static bool IsStinger(Sfx s) => s is Sfx.Victory or Sfx.Wordle or Sfx.Flag or Sfx.Win or Sfx.Golf;

    public static bool Muted
    {
        get => muted;
        set { muted = value; ApplyVolume(); }
    }
    public static double Volume
    {
        get => volume;
        set { volume = Math.Clamp(value, 0, 1); ApplyVolume(); }
    }
    public static double MusicVolume { set { musicVolume = Math.Clamp(value, 0, 1); ApplyVolume(); } }

    private static void ApplyVolume()
    {
        // Squared curve: the default volume 0.7 gives 0.5 × 0.49 = 0.245. musicVolume starts at 0,
        // so music is silent until MusicVolume is set.
        Master.Volume = muted ? 0 : (float)(0.5 * volume * volume);
        Music.Gain = (float)(0.45 * musicVolume * musicVolume);
    }

    private static bool muted;
    private static double volume = 0.7;
    private static double musicVolume;

    public static void Play(Sfx s, double gain = 1)
    {
        if (s == Sfx.Deal && !Taskbar.Flash()) return;

        // Muted, zero volume, no device or clips not yet loaded: the request is dropped, not
        // queued.
        if (muted || volume <= 0 || output == null || clips is not { } c) return;
        if (c.GetValueOrDefault(s) is not { Length: > 0 } arr) return;
        long now = Environment.TickCount64;
        // The same Sfx again within MinGapMs is skipped, and the skipped call does not update the
        // timestamp.
        if (lastAt.TryGetValue(s, out var prev) && now - prev < MinGapMs) return;
        lastAt[s] = now;

        int idx = R.Next(arr.Length);
        // Avoids repeating the last variant: with 3 clips and last = 1, a roll of 1 becomes (2 + 0
        // or 1) % 3, i.e. 2 or 0.
        if (arr.Length > 1 && lastClip.TryGetValue(s, out var last) && idx == last)
            idx = (idx + 1 + R.Next(arr.Length - 1)) % arr.Length; // другое
        lastClip[s] = idx;

        // Stingers, Deal and Marriage keep exact pitch and gain; others get ±4% playback rate and
        // 0.9–1.1 gain. Only IsStinger voices trigger ducking.
        bool stinger = IsStinger(s) || s is Sfx.Deal or Sfx.Marriage;
        float rate = stinger ? 1 : 1 + (float)(R.NextDouble() * 0.08 - 0.04);
        float take = (float)(gain * (stinger ? 1 : 0.9 + R.NextDouble() * 0.2));
        var v = new Voice(arr[idx].Data, rate, take, IsStinger(s));
        lock (Voices)
        {
            Voices.RemoveAll(x => x.Done);
            // Over the cap the oldest voice starts a 30 ms fade and leaves the list; the Mixer
            // drops it once its Read returns short.
            if (Voices.Count >= MaxVoices) { Voices[0].FadeOut(); Voices.RemoveAt(0); }
            Voices.Add(v);
        }
        Mixer.AddMixerInput(v);
        if (Trace) Write("sound.log", $"{DateTime.Now:HH:mm:ss.fff} {s} {arr[idx].Name}");
    }

    public static async void PlayLater(Sfx s, int ms, double gain = 1)
    {
        // Starts early by the output latency: ms = 200 waits 130 ms, and ms ≤ 70 plays at once.
        ms -= LeadMs;
        if (ms > 0) await Task.Delay(ms);
        Play(s, gain);
    }

    /// <summary>
    /// closed keeps a pending Restart from reopening the device.
    /// </summary>
    public static void Close() { closed = true; output?.Dispose(); output = null; }

    // При ошибке устройства вывод останавливается: через секунду создаём новый экземпляр вместо упавшего.
    private static void Start()
    {
        try
        {
            var w = new WaveOutEvent { DesiredLatency = LeadMs };
            // If construction fails, output stays null and Play stays silent; only an error that
            // stops playback later triggers a restart.
            w.Init(new Limiter(Output));
            w.PlaybackStopped += (_, e) => { if (e.Exception != null) Restart(w, e.Exception); };
            w.Play();
            output = w;
        }
        catch (Exception ex) { LogError(ex.ToString()); }
    }

    private static async void Restart(WaveOutEvent dead, Exception ex)
    {
        LogError(ex.ToString());
        // output is cleared first so Play stops adding voices while the device is down.
        output = null;
        try { dead.Dispose(); } catch (Exception) { }
        await Task.Delay(1000);
        if (!closed) Start();
    }

    private static void Load()
    {
        var by = new Dictionary<Sfx, List<(string, float[])>>();
        var bad = new List<string>();
        try
        {
            var asm = typeof(Sound).Assembly;
            // Reads the assembly's .g.resources stream; a resource that fails is noted in bad and
            // the rest still load.
            using var ms = asm.GetManifestResourceStream(asm.GetName().Name + ".g.resources")!;
            using ResourceReader r = new(ms);
            foreach (System.Collections.DictionaryEntry e in r)
            {
                if (e.Key is not string p) continue;
                if (p == "music/lounge.wav")
                {
                    try { Music.Samples = Decode((Stream)e.Value!); }
                    catch (Exception ex) { bad.Add("Lounge.wav: " + ex.Message); }
                    continue;
                }
                if (!p.StartsWith("sounds/") || !p.EndsWith(".wav")) continue;
                var name = p["sounds/".Length..];
                int us = name.LastIndexOf('_');
                // The part before the last underscore names the Sfx, case-insensitively, e.g.
                // tileclack_2.wav gives Sfx.TileClack.
                if (us < 0 || !Enum.TryParse(name[..us], true, out Sfx s)) { bad.Add(name + ": нет такого Sfx"); continue; }
                try
                {
                    var d = Decode((Stream)e.Value!);
                    if (d.Length == 0) { bad.Add(name + ": пустой"); continue; }
                    if (!by.TryGetValue(s, out var l)) l = by[s] = [];
                    l.Add((name, d));
                }
                catch (Exception ex) { bad.Add(name + ": " + ex.Message); }
            }
        }
        catch (Exception ex) { bad.Add(ex.ToString()); }
        // Variants are sorted by name, so indices stay stable between runs.
        var loaded = by.ToDictionary(p => p.Key, p => p.Value.OrderBy(x => x.Item1).ToArray());
        if (bad.Count > 0) LogError("Звуки: " + string.Join("; ", bad));
        // clips is published even when some files failed, so partial sets still play.
        clips = loaded;
    }

    private static float[] Decode(Stream s)
    {
        using WaveFileReader w = new(s);
        // Other sample rates are rejected because voices step through samples at the fixed 44100
        // Hz output rate.
        if (w.WaveFormat.SampleRate != Rate) throw new InvalidDataException($"{w.WaveFormat.SampleRate} Гц, нужно {Rate}");
        ISampleProvider sp = w.ToSampleProvider(); // 32-бит float, каналов сколько записано
        int ch = sp.WaveFormat.Channels;
        var raw = new float[w.SampleCount * ch];
        int got = 0, n;
        while ((n = sp.Read(raw, got, raw.Length - got)) > 0) got += n;
        // Frames are averaged across channels, e.g. a stereo frame (0.4, 0.2) becomes 0.3.
        var m = new float[got / ch]; // сводим в моно
        for (int f = 0; f < m.Length; f++)
        {
            float x = 0; for (int k = 0; k < ch; k++) x += raw[f * ch + k];
            m[f] = x / ch;
        }
        return m;
    }

    /// <summary>
    /// Only the first error of a run is written.
    /// </summary>
    private static void LogError(string text) { if (!errorLogged) { errorLogged = true; Write("error.log", $"{DateTime.Now:s} {text}{Environment.NewLine}"); } }
    private static void Write(string file, string line)
    {
        try { Directory.CreateDirectory(Dir); File.AppendAllText(Path.Combine(Dir, file), line + Environment.NewLine); }
        catch (Exception) { }
    }

    private static readonly string Dir = Path.GetDirectoryName(Settings.FilePath)!;
    private static readonly bool Trace = Environment.GetEnvironmentVariable("SYDATIA_SOUNDLOG") == "1";

    private sealed class MusicLoop : ISampleProvider
    {
        public volatile float[]? Samples;
        public volatile float Gain;
        private int position;
        private float currentGain;
        public WaveFormat WaveFormat => Format;
        public int Read(float[] buffer, int offset, int count)
        {
            float g = Gain; float[]? s = Samples;
            // No track, or target gain 0 with the ramp already faded out: output silence without
            // touching position.
            if (s == null || s.Length <= 0 || (g == 0 && currentGain < 0.0001f))
            {
                currentGain = 0;
                Array.Clear(buffer, offset, count);
                return count;
            }
            // Writes the same mono sample to both stereo channels and wraps position to loop the
            // track.
            for (int n = offset; n < offset + count; n += 2)
            {
                // плавное изменение громкости: без него скачок даёт щелчок
                currentGain += (g - currentGain) * 0.001f;
                float v = s[position++] * currentGain;
                if (position == s.Length) position = 0;
                buffer[n] = buffer[n + 1] = v;
            }
            return count;
        }
    }

    // ресемпл линейной интерполяцией
    private sealed class Voice(float[] data, float rate, float gain, bool stinger) : ISampleProvider
    {
        public WaveFormat WaveFormat => Format;
        /// <summary>
        /// Done at the last sample, since interpolation reads data[i + 1], or when a fade reaches
        /// 0.
        /// </summary>
        public bool Done => pos >= data.Length - 1 || fade == 0;
        public readonly bool Stinger = stinger;
        public void FadeOut() => fade = FadeLen;
        private double pos;
        /// <summary>
        /// Starts at its ducking target, so a voice starting during a stinger does not ramp down
        /// audibly.
        /// </summary>
        private float duck = stinger || !Sound.ducked ? 1 : 0.5f;
        /// <summary>
        /// -1 means not fading; FadeOut sets FadeLen and Read counts it down to 0.
        /// </summary>
        private volatile int fade = -1;
        public int Read(float[] buf, int offset, int count)
        {
            int o = 0;
            float target = Stinger || !Sound.ducked ? 1 : 0.5f;
            for (; o + 1 < count; o += 2)
            {
                int i = (int)pos;
                if (i >= data.Length - 1 || fade == 0) break;
                // Linear interpolation: at pos 10.25 the value is data[10] + 0.25 × (data[11] −
                // data[10]).
                float v = (data[i] + (data[i + 1] - data[i]) * (float)(pos - i)) * gain;
                duck += (target - duck) * 0.002f;
                v *= duck;
                if (fade > 0) v *= fade-- / (float)FadeLen;
                buf[offset + o] = buf[offset + o + 1] = v;
                pos += rate;
            }
            // Returning fewer than count samples lets the mixer remove this voice.
            return o;
        }
    }

    private sealed class Limiter(ISampleProvider src) : ISampleProvider
    {
        private readonly ISampleProvider source = src;
        public WaveFormat WaveFormat => source.WaveFormat;

        private float peak;
        private int frames;
        public int Read(float[] buf, int offset, int count)
        {
            // ducked is refreshed before the sources are read, so voices read it for this buffer.
            lock (Voices) ducked = Voices.Exists(v => v.Stinger && !v.Done);
            int n = source.Read(buf, offset, count);
            for (int i = offset; i < offset + n; i++)
            {
                float x = buf[i], ax = Math.Abs(x);
                if (ax > peak) peak = ax;
                // Soft clipping above 0.8 approaches 1.0: 0.9 becomes 0.8 + 0.2 × tanh(0.5) ≈
                // 0.892.
                buf[i] = ax > 0.8f ? MathF.CopySign(0.8f + 0.2f * MathF.Tanh((ax - 0.8f) / 0.2f), x) : x;
            }
            // With tracing on, the peak is logged about once per second of frames, then reset.
            if (Trace && (frames += n / 2) >= Rate)
            {
                if (peak > 0) Write("sound.log", $"{DateTime.Now:HH:mm:ss.fff} peak {peak:0.000}");
                peak = 0; frames = 0;
            }
            return n;
        }
    }
}
