// Stand-in for the Godot 4 engine's C# API (resources, files and paths).
// res:// is the project's folder, the current directory; user:// is GODOT_USER_DIR, else a folder
// under the home directory.
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.IO.Hashing;
using System.Linq;
using System.Text;

namespace Godot
{
    public class Resource : GodotObject
    {
        public string ResourcePath { get; internal set; } = "";
    }

    public class Texture2D : Resource
    {
    }

    public class ViewportTexture : Texture2D
    {
        private readonly int _width, _height;

        internal ViewportTexture(int width, int height)
        {
            _width = width;
            _height = height;
        }

        /// <summary>Nothing is rendered, so the image of the screen is blank.</summary>
        public Image GetImage() => new Image(_width, _height);
    }

    public class Image : GodotObject
    {
        private readonly int _width, _height;

        internal Image(int width, int height)
        {
            _width = width;
            _height = height;
        }

        /// <summary>Writes an 8-bit RGB PNG file of the image's size.</summary>
        public Error SavePng(string path)
        {
            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, _width);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), _height);
            header[8] = 8; // bit depth
            header[9] = 2; // colour type: RGB

            var pixels = new MemoryStream();
            using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, true))
            {
                // Each row starts with filter type 0 and is followed by its pixels.
                var row = new byte[1 + _width * 3];
                for (int y = 0; y < _height; y++)
                    zlib.Write(row);
            }

            try
            {
                using FileStream file = File.Create(ProjectSettings.GlobalizePath(path));
                file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
                WriteChunk(file, "IHDR", header);
                WriteChunk(file, "IDAT", pixels.ToArray());
                WriteChunk(file, "IEND", Array.Empty<byte>());
                return Error.Ok;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return Error.FileCantOpen;
            }
        }

        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            byte[] typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            var number = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
            stream.Write(number);
            stream.Write(typed);
            BinaryPrimitives.WriteUInt32BigEndian(number, Crc32.HashToUInt32(typed));
            stream.Write(number);
        }
    }

    public class AudioStream : Resource
    {
    }

    public class AudioStreamMP3 : AudioStream
    {
        public bool Loop { get; set; }
    }

    public class AudioStreamOggVorbis : AudioStream
    {
        public bool Loop { get; set; }
    }

    public static class ResourceLoader
    {
        public enum CacheMode
        {
            Reuse,
        }

        public static bool Exists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

        /// <summary>A .png loads as a Texture2D, an .mp3 and an .ogg as their audio streams.</summary>
        public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class
        {
            if (!Exists(path))
            {
                GD.PrintErr("リソースが見つかりません: " + path);
                return null;
            }
            // Each call makes a new object unrelated to the file's content, and typeHint and
            // cacheMode go unused. So Reuse does not hand back an earlier instance, as Godot does
            // for a path already loaded. Any extension other than these three gives null even
            // though the file exists.
            Resource resource = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".png" => new Texture2D(),
                ".mp3" => new AudioStreamMP3(),
                ".ogg" => new AudioStreamOggVorbis(),
                _ => null,
            };
            if (resource != null)
                resource.ResourcePath = path;
            return resource as T;
        }
    }

    public static class ProjectSettings
    {
        public static string GlobalizePath(string path)
        {
            if (path.StartsWith("res://"))
                return Path.Combine(Directory.GetCurrentDirectory(), path.Substring("res://".Length));
            if (!path.StartsWith("user://"))
                return path;
            string dir = Environment.GetEnvironmentVariable("GODOT_USER_DIR");
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "godot", "app_userdata", "Game");
            // The engine makes the user folder before the game starts.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, path.Substring("user://".Length));
        }
    }

    public class FileAccess : GodotObject, IDisposable
    {
        public enum ModeFlags
        {
            Read = 1,
            Write = 2,
        }

        private static Error _openError = Error.Ok;
        private readonly FileStream _stream;

        private FileAccess(FileStream stream)
        {
            _stream = stream;
        }

        public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

        public static Error GetOpenError() => _openError;

        /// <summary>Write truncates or creates the file; Read needs it to exist. Null on failure.</summary>
        public static FileAccess Open(string path, ModeFlags flags)
        {
            string fullPath = ProjectSettings.GlobalizePath(path);
            try
            {
                // Only Write opens for writing; any other flags, such as Read and Write together,
                // open the file read-only here. Godot's combined modes open the file for both
                // reading and writing.
                FileStream stream = flags == ModeFlags.Write
                    ? new FileStream(fullPath, FileMode.Create, System.IO.FileAccess.Write)
                    : new FileStream(fullPath, FileMode.Open, System.IO.FileAccess.Read);
                _openError = Error.Ok;
                return new FileAccess(stream);
            }
            catch (Exception e) when (e is FileNotFoundException || e is DirectoryNotFoundException)
            {
                _openError = Error.FileNotFound;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                _openError = Error.FileCantOpen;
            }
            return null;
        }

        public void StoreString(string text) => _stream.Write(Encoding.UTF8.GetBytes(text));

        public string GetAsText()
        {
            _stream.Position = 0;
            return new StreamReader(_stream, Encoding.UTF8).ReadToEnd();
        }

        public void Dispose() => _stream.Dispose();
    }
}
