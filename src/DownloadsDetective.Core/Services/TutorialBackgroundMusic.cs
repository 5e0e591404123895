namespace DownloadsDetective.Services;

/// <summary>
/// Original background music for the public tour. The score is procedurally synthesized,
/// so no external sample, song, sound font, or copyrighted work is bundled.
/// </summary>
public static class TutorialBackgroundMusic
{
    public const int SampleRate = 44_100;

    private static readonly double[][] Chords =
    {
        new[] { 261.63, 329.63, 392.00 }, // C major
        new[] { 220.00, 261.63, 329.63 }, // A minor
        new[] { 174.61, 220.00, 261.63 }, // F major color
        new[] { 196.00, 246.94, 293.66 }  // G major color
    };

    // Chord changes, pulse notes and accents all derive from one bar length, so they stay
    // phase-locked to the video timeline no matter which deterministic frame rate is rendered.
    private const double BarSeconds = 5.714285714285714;
    private const double BeatSeconds = BarSeconds / 16.0;

    /// <summary>
    /// Generates interleaved 16-bit stereo PCM for exactly <paramref name="videoFrames"/> frames.
    /// The score is mathematically locked to the video timeline rather than sampled by wall-clock time.
    /// </summary>
    public static short[] GenerateStereo(int videoFrames, int fps)
    {
        if (videoFrames <= 0) return Array.Empty<short>();
        // The audio clock is a fixed integer number of samples per video frame for the built-in
        // tour profiles. Rejecting nondivisors keeps the pulse/chord grid mathematically phase-locked.
        if (SampleRate % fps != 0)
        {
            throw new ArgumentException("Tutorial FPS must divide 44.1 kHz exactly.", nameof(fps));
        }
        int loopFrames = checked(videoFrames * (SampleRate / fps));

        var pcm = new short[checked(loopFrames * 2)];
        double duration = loopFrames / (double)SampleRate;
        for (int frame = 0; frame < loopFrames; frame++)
        {
            double t = frame / (double)SampleRate;
            int chordIndex = (int)(t / BarSeconds) % Chords.Length;
            double[] chord = Chords[chordIndex];
            double sample = 0.0;

            // A continuous judicial pad. Low octaves stay quiet so spoken narration remains dominant.
            for (int i = 0; i < chord.Length; i++)
            {
                double freq = chord[i] / 2.0;
                sample += Math.Sin(2 * Math.PI * freq * t) * 0.020;
                sample += Math.Sin(2 * Math.PI * freq * 2.0 * t) * 0.006;
            }

            // Gentle advancing pulse: one soft note per beat, clearly original but restrained.
            int step = (int)Math.Floor(t / BeatSeconds);
            double local = t - step * BeatSeconds;
            double pulse = chord[step % chord.Length] * 2.0;
            double pulseEnv = Math.Exp(-local * 7.5);
            double pulseSample = Math.Sin(2 * Math.PI * pulse * t) * pulseEnv * 0.055;
            pulseSample += Math.Sin(2 * Math.PI * pulse * 2.0 * t) * pulseEnv * 0.012;

            // A very subtle abstract "case file turn" accent on every second beat.
            double click = Math.Exp(-(t % (BeatSeconds * 2.0)) * 12.0);
            double accent = Math.Sin(410.9831509426167 * t) * click * 0.018;

            double fadeIn = Math.Clamp(t / 1.2, 0.0, 1.0);
            double fadeOut = Math.Clamp((duration - t) / 1.8, 0.0, 1.0);
            double env = fadeIn * fadeOut;
            double left = (sample + pulseSample * 0.92 + accent) * env;
            double right = (sample + pulseSample * 1.06 + accent) * env;

            pcm[frame * 2] = ToPcm16(left);
            pcm[frame * 2 + 1] = ToPcm16(right);
        }
        return pcm;
    }

    private static short ToPcm16(double sample) =>
        (short)Math.Clamp((int)Math.Round(sample * short.MaxValue), short.MinValue, short.MaxValue);
}
