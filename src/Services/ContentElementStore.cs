/*
 * Saves an ordered list of send elements as a JSON manifest inside a work folder and reads it
 * back. Write copies outside images into the folder, stores only their bare file names plus the
 * text blocks, and then writes the manifest. Read joins those names back onto the folder it is
 * given. Count totals the images and text blocks of any element list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElveLix.Services
{
    // 작업 폴더의 발송요소.json: 요소 순서와 폴더 안 이미지 이름을 기록합니다.
    public static class ContentElementStore
    {
        private const string ManifestName = "발송요소.json";
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true
        };

        /// <summary>
        /// A folder or manifest that is missing gives an empty list, because history rows can point
        /// at folders that were removed. Image names are returned as full paths inside the folder.
        /// </summary>
        public static IReadOnlyList<SendContentElement> Read(string folder)
        {
            string manifest = Path.Combine(folder, ManifestName);
            if (!File.Exists(manifest))
                return Array.Empty<SendContentElement>();

            // A manifest that holds JSON null gives an empty list rather than a null.
            var entries = JsonSerializer.Deserialize<List<ManifestEntry>>(File.ReadAllText(manifest, Encoding.UTF8), JsonOptions) ?? new();
            // Any type other than "image" is read as text, so an unknown or empty type becomes a
            // text element, with empty text if none is stored.
            return entries
                .Select(entry => entry.Type == "image"
                    ? new SendContentElement(ContentElementType.Image, (entry.Images ?? new()).Select(name => Path.Combine(folder, name)).ToList(), "")
                    : new SendContentElement(ContentElementType.Text, null, entry.Text ?? ""))
                .ToList();
        }

        /// <summary>
        /// Images outside the folder are copied into it under a name no other file has; images
        /// already in the folder are kept as they are, and images that no longer exist are left out.
        /// </summary>
        public static void Write(string folder, IEnumerable<SendContentElement> elements)
        {
            Directory.CreateDirectory(folder);
            // Trimming trailing separators lets this match Path.GetDirectoryName output, which has
            // none; for example, "C:\work\" becomes "C:\work".
            string folderPath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var entries = new List<ManifestEntry>();
            foreach (SendContentElement element in elements)
            {
                if (element.Type == ContentElementType.Text)
                {
                    entries.Add(new ManifestEntry { Type = "text", Text = element.Text });
                    continue;
                }

                var names = new List<string>();
                // Files that no longer exist drop out, so an image element can be saved with an
                // empty image list.
                foreach (string path in element.ImagePaths.Select(Path.GetFullPath).Where(File.Exists))
                {
                    // Only files directly in the folder are kept by name. Files in a subfolder
                    // count as outside and are copied.
                    if (string.Equals(Path.GetDirectoryName(path), folderPath, StringComparison.OrdinalIgnoreCase))
                    {
                        names.Add(Path.GetFileName(path));
                        continue;
                    }

                    string copy = UniquePath(folderPath, Path.GetFileName(path));
                    // Passing false makes Copy throw rather than overwrite if the chosen name
                    // already exists.
                    File.Copy(path, copy, false);
                    names.Add(Path.GetFileName(copy));
                }
                entries.Add(new ManifestEntry { Type = "image", Images = names });
            }

            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(Path.Combine(folderPath, ManifestName), JsonSerializer.Serialize(entries, JsonOptions), new UTF8Encoding(false));
        }

        public static (int imageCount, int textCount) Count(IEnumerable<SendContentElement> elements)
        {
            var list = elements.ToList();
            // Images are summed across elements, so elements with 3 and 2 images give 5. Text
            // elements have empty ImagePaths and add nothing.
            return (list.Sum(element => element.ImagePaths.Count), list.Count(element => element.Type == ContentElementType.Text));
        }

        private static string UniquePath(string folder, string fileName)
        {
            string baseName = Path.GetFileNameWithoutExtension(fileName);
            string extension = Path.GetExtension(fileName);
            string path = Path.Combine(folder, fileName);
            int number = 2;
            while (File.Exists(path)) path = Path.Combine(folder, $"{baseName}_{number++}{extension}");
            return path;
        }

        private sealed class ManifestEntry
        {
            public string Type { get; set; } = "";
            public List<string>? Images { get; set; }
            public string? Text { get; set; }
        }
    }
}
