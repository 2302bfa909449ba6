using System.Numerics;
using System.Speech.AudioFormat;
using System.Speech.Recognition;
using Microsoft.ML.OnnxRuntime;

namespace TelveTor.Windows.Speech;

/// <summary>
/// The voice lock's ear: turns a clip into a speaker embedding with an ONNX speaker model (WeSpeaker or
/// CAM++ style: 80 log-mel bins in, one vector out), which <see cref="TelveTor.Core.Speech.VoicePrint"/>
/// compares. No package ships such a model, so the lock is only on where the player has put one.
/// </summary>
public sealed class SpeakerCheck
{
    public const string ModelFile = "speaker-embedding.onnx";

    private const int Rate = 16000;
    private const int FrameLength = 400;   // 25 ms
    private const int FrameShift = 160;    // 10 ms
    private const int FftSize = 512;
    private const int MelBins = 80;
    /// <summary>The floor under a band's energy before its log, as speaker models are trained with: silence that
    /// is exactly zero must not sink its band's mean.</summary>
    private const double FloatEpsilon = 1.1920929e-7;
    private const int MinFrames = 50;      // half a second: less says little about a voice

    private static readonly double[] Window = Enumerable.Range(0, FrameLength)
        .Select(i => Math.Pow(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (FrameLength - 1)), 0.85)).ToArray();
    private static readonly double[][] MelWeights = BuildMelWeights();

    private readonly InferenceSession _session;
    private readonly string _input;
    private readonly string _output;

    private SpeakerCheck(InferenceSession session)
    {
        _session = session;
        _input = session.InputNames[0];
        _output = session.OutputNames[0];
    }

    /// <summary>Where the app keeps its models, as for Whisper: the data folder, then beside the app.</summary>
    private static string[] Folders =>
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelveTor", "models"),
        Path.Combine(AppContext.BaseDirectory, "models"),
    ];

    /// <summary>The check, or null and why not (no model file, or the runtime can't load it).</summary>
    public static SpeakerCheck? TryLoad(out string why)
    {
        var path = Folders.Select(f => Path.Combine(f, ModelFile)).FirstOrDefault(File.Exists);
        if (path is null)
        {
            why = $"no voice model: put {ModelFile} in {string.Join(" or ", Folders)}";
            return null;
        }
        try
        {
            var check = new SpeakerCheck(new InferenceSession(path));
            why = "";
            return check;
        }
        catch (Exception e)   // the runtime's native library missing, or a file that isn't a model
        {
            why = $"the voice model {path} couldn't be loaded ({e.Message})";
            return null;
        }
    }

    /// <summary>The speaker embedding of 16 kHz mono audio; null when it is too short or silent. Thread-safe.</summary>
    public float[]? Embed(float[] audio)
    {
        var frames = audio.Length < FrameLength ? 0 : 1 + (audio.Length - FrameLength) / FrameShift;
        if (frames < MinFrames || audio.Max(x => Math.Abs(x)) < 1e-3f) return null;
        var features = Fbank(audio, frames);
        using var input = OrtValue.CreateTensorValueFromMemory(features, [1, frames, MelBins]);
        using var options = new RunOptions();
        using var outputs = _session.Run(options, [_input], [input], [_output]);
        return outputs[0].GetTensorDataAsSpan<float>().ToArray();
    }

    /// <summary>What Windows Speech heard, as 16 kHz mono floats; null when there is nothing or it isn't PCM.</summary>
    public static float[]? FromRecognizedAudio(RecognizedAudio? audio)
    {
        if (audio is null || audio.Format.EncodingFormat != EncodingFormat.Pcm) return null;
        using var stream = new MemoryStream();
        audio.WriteToAudioStream(stream);
        var bytes = stream.ToArray();
        var format = audio.Format;
        var width = format.BitsPerSample / 8;
        var channels = Math.Max(1, format.ChannelCount);
        var mono = new float[bytes.Length / (width * channels)];
        for (var i = 0; i < mono.Length; i++)
        {
            float sum = 0;
            for (var c = 0; c < channels; c++)
            {
                var at = (i * channels + c) * width;
                sum += width == 2 ? BitConverter.ToInt16(bytes, at) / 32768f : (bytes[at] - 128) / 128f;
            }
            mono[i] = sum / channels;
        }
        return Resample(mono, format.SamplesPerSecond);
    }

    private static float[] Resample(float[] samples, int rate)
    {
        if (rate == Rate || samples.Length == 0) return samples;
        var result = new float[(int)((long)samples.Length * Rate / rate)];
        for (var i = 0; i < result.Length; i++)
        {
            var at = (double)i * rate / Rate;
            var j = (int)at;
            var next = Math.Min(j + 1, samples.Length - 1);
            result[i] = (float)(samples[j] + (samples[next] - samples[j]) * (at - j));
        }
        return result;
    }

    /// <summary>Kaldi-style log-mel filterbank with the mean taken off each bin, as the speaker models were trained on.</summary>
    private static float[] Fbank(float[] audio, int frames)
    {
        var features = new float[frames * MelBins];
        var frame = new double[FrameLength];
        var spectrum = new Complex[FftSize];
        for (var t = 0; t < frames; t++)
        {
            for (var i = 0; i < FrameLength; i++) frame[i] = audio[t * FrameShift + i] * 32768.0;
            var mean = frame.Average();
            for (var i = 0; i < FrameLength; i++) frame[i] -= mean;
            for (var i = FrameLength - 1; i > 0; i--) frame[i] -= 0.97 * frame[i - 1];
            frame[0] -= 0.97 * frame[0];
            for (var i = 0; i < FftSize; i++) spectrum[i] = i < FrameLength ? frame[i] * Window[i] : 0;
            Fft(spectrum);
            for (var m = 0; m < MelBins; m++)
            {
                double energy = 0;
                for (var k = 0; k < FftSize / 2; k++)
                    if (MelWeights[m][k] > 0) energy += MelWeights[m][k] * (spectrum[k].Real * spectrum[k].Real + spectrum[k].Imaginary * spectrum[k].Imaginary);
                features[t * MelBins + m] = (float)Math.Log(Math.Max(energy, FloatEpsilon));
            }
        }
        for (var m = 0; m < MelBins; m++)
        {
            double mean = 0;
            for (var t = 0; t < frames; t++) mean += features[t * MelBins + m];
            mean /= frames;
            for (var t = 0; t < frames; t++) features[t * MelBins + m] -= (float)mean;
        }
        return features;
    }

    private static double[][] BuildMelWeights()
    {
        static double Mel(double hz) => 1127 * Math.Log(1 + hz / 700);
        double low = Mel(20), high = Mel(Rate / 2), step = (high - low) / (MelBins + 1);
        var weights = new double[MelBins][];
        for (var m = 0; m < MelBins; m++)
        {
            weights[m] = new double[FftSize / 2];
            double left = low + m * step, centre = left + step, right = centre + step;
            for (var k = 0; k < FftSize / 2; k++)
            {
                var mel = Mel((double)k * Rate / FftSize);
                if (mel > left && mel < right)
                    weights[m][k] = mel <= centre ? (mel - left) / (centre - left) : (right - mel) / (right - centre);
            }
        }
        return weights;
    }

    /// <summary>In-place radix-2 FFT.</summary>
    private static void Fft(Complex[] x)
    {
        var n = x.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) (x[i], x[j]) = (x[j], x[i]);
        }
        for (var len = 2; len <= n; len <<= 1)
        {
            var w = Complex.FromPolarCoordinates(1, -2 * Math.PI / len);
            for (var i = 0; i < n; i += len)
            {
                Complex wk = 1;
                for (var k = 0; k < len / 2; k++)
                {
                    var a = x[i + k];
                    var b = x[i + k + len / 2] * wk;
                    x[i + k] = a + b;
                    x[i + k + len / 2] = a - b;
                    wk *= w;
                }
            }
        }
    }
}
