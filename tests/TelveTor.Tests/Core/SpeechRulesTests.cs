using TelveTor.Core.Speech;
using static TelveTor.Core.Speech.WhisperPolicy;

namespace TelveTor.Tests.Core;

public sealed class SpeechRulesTests
{
    private static readonly float[] Player = [1, 0, 0];
    private static readonly float[] Other = [0.8f, 0.6f, 0];   // cosine 0.8 with the player

    // Unit vector: cosine a with the player, 0.8a + 0.6b with the other voice.
    private static float[] Voice(double a, double b = 0) => [(float)a, (float)b, (float)Math.Sqrt(1 - a * a - b * b)];

    // Five identical samples: every leave-one-out score is 1, so the threshold is the 0.65 ceiling.
    private static VoicePrint Trained()
    {
        var print = new VoicePrint();
        for (int i = 0; i < VoicePrint.MinSamples; i++) { print.Enroll(Player); }
        return print;
    }

    [Fact]
    public void Untrained_print_accepts_everyone()
    {
        var print = new VoicePrint();
        for (int i = 1; i < VoicePrint.MinSamples; i++) { print.Enroll(Player); }
        Assert.True(print.IsPlayer([0, 1, 0]));
        print.Enroll(Player);
        Assert.False(print.IsPlayer([0, 1, 0]));
        print.Reset();
        Assert.True(print.IsPlayer([0, 1, 0]));
    }

    // Samples e0 + c_i e_i: each scores 4 / (sqrt(16 + others' c^2) * sqrt(1 + c_i^2)) against the rest.
    private static float[][] Spread(params double[] c)
        => c.Select((ci, i) => { var v = new float[c.Length + 1]; (v[0], v[i + 1]) = (1, (float)ci); return v; }).ToArray();

    [Fact]
    public void Calibrate_sets_the_threshold_below_the_samples_within_bounds()
    {
        Assert.Equal(VoicePrint.FloorThreshold, VoicePrint.Calibrate([Player]));
        Assert.Equal(VoicePrint.CeilingThreshold, VoicePrint.Calibrate([Player, Player, Player]));
        Assert.Equal(VoicePrint.FloorThreshold, VoicePrint.Calibrate([[1, 0, 0], [0, 1, 0], [0, 0, 1]]));
        // All 4 / (sqrt 20 * sqrt 2) = 0.6325: lowest less 0.05.
        Assert.Equal(0.6325 - 0.05, VoicePrint.Calibrate(Spread(1, 1, 1, 1, 1)), 1e-4);
        // Four 4 / sqrt 18.25 = 0.9363 and one 1 / sqrt 3.25 = 0.5547: mean 0.8600 less 2.5 * sd 0.1527.
        Assert.Equal(0.4784, VoicePrint.Calibrate(Spread(0, 0, 0, 0, 1.5)), 1e-4);
    }

    [Theory]
    [InlineData(0, 0.70, true)]
    [InlineData(0, 0.60, false)]
    [InlineData(0.1, 0.70, false)]
    [InlineData(-1, 0.20, true)]    // threshold floored at 0.15 ...
    [InlineData(-1, 0.10, false)]   // ... so not everyone gets in
    [InlineData(1, 0.85, true)]     // capped at 0.8, so the player is not shut out
    public void Without_a_cohort_the_score_meets_the_adjusted_threshold(double strictness, double likeness, bool expected)
    {
        var print = Trained();
        print.Strictness = strictness;
        Assert.Equal(expected, print.IsPlayer(Voice(likeness)));
    }

    [Fact]
    public void With_a_cohort_the_margin_over_other_voices_decides()
    {
        var print = Trained();
        var nearerOther = Voice(0.7, 0.714);   // score 0.7 passes; other 0.56 + 0.43
        var farFromAll = Voice(0.5);           // score 0.5 fails; other 0.4
        var justBehind = Voice(0.5, 1.0 / 3);  // margin 0.5 - (0.4 + 0.2) = -0.1
        Assert.True(print.IsPlayer(nearerOther));
        Assert.False(print.IsPlayer(farFromAll));

        print.Cohort.Add(Other);
        Assert.False(print.IsPlayer(nearerOther));
        Assert.True(print.IsPlayer(farFromAll));
        Assert.True(print.IsPlayer(justBehind));   // within the 0.12 leniency
        print.Strictness = 0.05;
        Assert.False(print.IsPlayer(justBehind));
    }

    [Fact]
    public void Learn_keeps_only_samples_that_are_surely_the_player()
    {
        Assert.False(new VoicePrint().Learn(Player, 1));
        var print = Trained();
        Assert.False(print.Learn(Player, 0.74));   // needs 0.65 + 0.10
        Assert.True(print.Learn(Player, 0.76));
        print.Strictness = 0.1;
        Assert.False(print.Learn(Player, 0.76));
        print.Strictness = 0;

        print.Cohort.Add(Other);
        var barelyAhead = Voice(0.6, 0.15);        // margin 0.6 - (0.48 + 0.09) = 0.03
        Assert.True(print.IsPlayer(barelyAhead));
        Assert.False(print.Learn(barelyAhead, 0.9));
        for (int i = 0; i <= VoicePrint.MaxSamples; i++) { Assert.True(print.Learn(Player, 0.9)); }
        Assert.Equal(VoicePrint.MaxSamples, print.Learned.Count);
    }

    [Theory]
    [InlineData(5000, 0, 4000, 3000, false, Verdict.Conversation)]
    [InlineData(5000, 9000, 4000, 3000, true, Verdict.Conversation)]   // before staleness
    [InlineData(5000, 0, 0, 3000, false, Verdict.Transcribe)]          // no command limit
    [InlineData(4000, 3000, 4000, 3000, false, Verdict.Transcribe)]
    [InlineData(1000, 3001, 4000, 3000, false, Verdict.Stale)]
    [InlineData(1500, 8000, 4000, 3000, true, Verdict.Transcribe)]     // short, and something held
    [InlineData(1501, 5000, 4000, 3000, true, Verdict.Stale)]
    [InlineData(1000, 8001, 4000, 3000, true, Verdict.Stale)]
    public void Check_sorts_phrases(int speechMs, long waitedMs, int maxCommandMs, int staleAfterMs, bool held, Verdict expected)
        => Assert.Equal(expected, Check(speechMs, waitedMs, maxCommandMs, staleAfterMs, held));

    [Theory]
    [InlineData("/models/ggml-tiny.en.bin", 0, SmallModelContext)]
    [InlineData("/models/GGML-BASE.bin", 0, SmallModelContext)]
    [InlineData("/models/tiny/ggml-large-v3.bin", 0, 0)]   // only the file name counts
    [InlineData("/models/ggml-tiny.bin", 768, 768)]
    public void AudioContext_prefers_the_setting_then_small_models(string path, int configured, int expected)
        => Assert.Equal(expected, AudioContext(path, configured));

    [Fact]
    public void Slow_decodes_or_a_busy_card_send_work_to_the_processor()
    {
        var gpu = new GpuFallback();
        Assert.Equal(0, gpu.ReportGpu(1600, 1000, 0));   // the 1.6 s floor
        Assert.Equal(0, gpu.ReportGpu(2400, 3000, 0));   // 80 % of the audio
        Assert.False(gpu.UseCpu(0));

        Assert.Equal(5, gpu.ReportGpu(2401, 3000, 1_000));
        Assert.True(gpu.UseCpu(300_999));
        Assert.False(gpu.UseCpu(301_000));

        Assert.Equal(10, gpu.ReportGpu(5000, 0, 0));
        gpu.ReportGpu(0, 0, 0);
        gpu.ReportGpu(0, 0, 0);                          // two fast runs are not enough
        Assert.Equal(20, gpu.ReportGpu(5000, 0, 0));
        Assert.Equal(40, gpu.ReportGpu(5000, 0, 0));
        Assert.Equal(40, gpu.ReportGpu(5000, 0, 0));
        for (int i = 0; i < 3; i++) { gpu.ReportGpu(0, 0, 0); }
        Assert.Equal(5, gpu.ReportGpu(5000, 0, 0));

        gpu.GpuLoad = 89.9;
        Assert.False(gpu.UseCpu(1_000_000));
        gpu.GpuLoad = 90;
        Assert.True(gpu.UseCpu(1_000_000));
    }

    [Fact]
    public void Whisper_is_deaf_after_three_windows_phrases_and_fifteen_seconds()
    {
        var hearing = new WhisperHearing();
        Assert.False(hearing.Deaf(1_000_000));
        hearing.WindowsPhrase(5_000);                     // the first starts the clock
        hearing.WindowsPhrase(6_000);
        Assert.False(hearing.Deaf(100_000));
        hearing.WindowsPhrase(7_000);
        Assert.False(hearing.Deaf(19_999));
        Assert.True(hearing.Deaf(20_000));

        hearing.WhisperPhrase(25_000);
        for (int i = 0; i < 3; i++) { hearing.WindowsPhrase(26_000); }
        Assert.False(hearing.Deaf(39_999));
        Assert.True(hearing.Deaf(40_000));
    }

    [Fact]
    public void FileName_is_the_same_for_case_and_spacing_variants()
    {
        // First 8 bytes of SHA-1("paused"): a changed name would orphan every rendered line.
        Assert.Equal("line-11b1b5ec91676789.wav", VoiceLines.FileName("  PAUSED "));
        Assert.Equal(VoiceLines.FileName("say each command"), VoiceLines.FileName("Say  each\tcommand"));
    }
}
