using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using BelraTix.Core;

namespace BelraTix.Windows;

/// <summary>
/// Reads a video's length and compresses video to MP4 with the Media Foundation transcoder.
/// Duration is read from the file's own container metadata
/// via the Windows storage properties API.
/// </summary>
internal static class VideoTools
{
    /// <summary>Reads the length of the video at <paramref name="path"/>, or null when it is
    /// zero, unreadable, or unknown.
    /// </summary>
    public static async Task<TimeSpan?> Length(string path)
    {
        try
        {
            // StorageFile needs an absolute path, so a relative one is made full first.
            var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
            var props = await file.Properties.GetVideoPropertiesAsync();
            TimeSpan d = props.Duration;
            // A zero length is treated the same as an unreadable one.
            return d > TimeSpan.Zero ? d : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Compresses the video at <paramref name="path"/> to an MP4 of at most 1080p and
    /// returns its bytes, or null when it cannot be compressed.</summary>
    public static async Task<byte[]?> Compress(string path)
    {
        // A fresh GUID name keeps compressions running at the same time from sharing a temp file.
        string output = Path.Combine(Path.GetTempPath(), $"BelraTix-{Guid.NewGuid():N}.mp4");
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
            var props = await file.Properties.GetVideoPropertiesAsync();

            // The transcoder writes into an existing StorageFile, so an empty file is created
            // first to obtain one.
            await File.WriteAllBytesAsync(output, Array.Empty<byte>());
            var dest = await StorageFile.GetFileFromPathAsync(output);

            var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD1080p);

            // Fit within 1080p; when no size comes back the profile's own size is kept.
            (uint tw, uint th) = FileTransfer.Fit1080(props.Width, props.Height);
            if (tw > 0) { profile.Video.Width = tw; profile.Video.Height = th; }

            profile.Video.Bitrate = 6_000_000; // ~6 Mbps
            if (profile.Audio is not null) profile.Audio.Bitrate = 128_000;

            var transcoder = new MediaTranscoder
            {
                HardwareAccelerationEnabled = true // use the GPU's hardware encoder when there is one
            };

            var prepared = await transcoder.PrepareFileTranscodeAsync(file, dest, profile);
            if (!prepared.CanTranscode) return null; // the source or profile is not one Media Foundation can handle

            await prepared.TranscodeAsync();
            byte[] bytes = await File.ReadAllBytesAsync(output);
            // An empty output means nothing was written, which counts as failure.
            return bytes.Length == 0 ? null : bytes;
        }
        catch
        {
            return null;
        }
        finally
        {
            // Runs on every path, including the early return, once the bytes are already in
            // memory; a failed delete is ignored.
            try { File.Delete(output); } catch { }
        }
    }
}
