/*
 * Builds a WAV file in memory: a 44-byte header with fields derived from count, sample rate and
 * channels, then the first count PCM bytes.
 */
using System.IO;
using System.Text;

namespace IxlaZo.Shared.Assistant
{
    /// <summary>Wraps raw 16-bit PCM in a RIFF/WAVE file, the upload format of the transcriber.</summary>
    public static class PcmWav
    {
        public static byte[] Wrap(byte[] pcm16, int count, int sampleRate, int channels)
        {
            using (var ms = new MemoryStream(44 + count))
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                // Counts all bytes after this size field: 36 header bytes plus the data.
                w.Write(36 + count);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16);
                w.Write((short)1); // PCM
                w.Write((short)channels);
                w.Write(sampleRate);
                // Byte rate, two bytes per sample: 16000 Hz mono gives 32000.
                w.Write(sampleRate * channels * 2);
                w.Write((short)(channels * 2));
                w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(count);
                w.Write(pcm16, 0, count);
                w.Flush();
                return ms.ToArray();
            }
        }
    }
}
