using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace GearManners
{
    /// <summary>
    /// The holster and draw sounds, read from the 16-bit PCM WAV files shipped beside the plug-in.
    /// </summary>
    internal static class Sounds
    {
        private static AudioClip _holster;
        private static AudioClip _draw;

        public static void Load(string folder)
        {
            _holster = Read(Path.Combine(folder, "holster.wav"));
            _draw = Read(Path.Combine(folder, "draw.wav"));
        }

        /// <summary>Plays the draw sound, or else the holster sound, at the position.</summary>
        public static void Play(Vector3 position, bool draw)
        {
            AudioClip clip = draw ? _draw : _holster;
            if (clip != null) AudioSource.PlayClipAtPoint(clip, position);
        }

        // A missing or unreadable file leaves that sound silent, with one warning.
        private static AudioClip Read(string path)
        {
            try
            {
                byte[] b = File.ReadAllBytes(path);
                if (Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
                    throw new InvalidDataException("not a WAV file");

                // Walks the chunks: "fmt " gives the channels and rate, "data" the samples.
                int channels = 1, rate = 0;
                for (int pos = 12; pos + 8 <= b.Length;)
                {
                    string id = Encoding.ASCII.GetString(b, pos, 4);
                    int size = BitConverter.ToInt32(b, pos + 4);
                    if (id == "fmt ")
                    {
                        if (BitConverter.ToInt16(b, pos + 8) != 1 || BitConverter.ToInt16(b, pos + 22) != 16)
                            throw new InvalidDataException("not 16-bit PCM");
                        channels = BitConverter.ToInt16(b, pos + 10);
                        rate = BitConverter.ToInt32(b, pos + 12);
                    }
                    else if (id == "data")
                    {
                        var samples = new float[Math.Min(size, b.Length - pos - 8) / 2];
                        for (int i = 0; i < samples.Length; i++)
                            samples[i] = BitConverter.ToInt16(b, pos + 8 + i * 2) / 32768f;

                        AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), samples.Length / channels, channels, rate, false);
                        clip.SetData(samples, 0);
                        return clip;
                    }
                    pos += 8 + size + (size & 1);
                }
                throw new InvalidDataException("no data chunk");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not read sound {path}: {e.Message}");
                return null;
            }
        }
    }
}
