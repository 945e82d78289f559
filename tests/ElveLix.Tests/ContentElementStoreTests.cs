/*
 * Checks ContentElementStore in a temporary folder that each test instance creates and Dispose
 * deletes. The tests cover four behaviours. Writing copies images into the job folder and records
 * the elements in 발송요소.json. Reading gives the elements back in order, with paths inside that
 * folder. Writing the read elements again makes no extra copies. A folder without a manifest reads
 * as empty.
 */
using System;
using System.IO;
using System.Linq;
using ElveLix.Services;
using Xunit;

namespace ElveLix.Tests
{
    public sealed class ContentElementStoreTests : IDisposable
    {
        /// <summary>
        /// The N format gives 32 hex digits without dashes, so each instance gets its own folder.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "elvelix-store-" + Guid.NewGuid().ToString("N"));

        public ContentElementStoreTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "source"));
        }

        public void Dispose() => Directory.Delete(_root, true);

        [Fact]
        public void WriteThenReadKeepsOrderCopiesImagesIntoTheJobFolderAndFeedsTheListSummary()
        {
            string a = SourceImage("a.png", "A");
            string b = SourceImage("b.png", "B");
            string job = Path.Combine(_root, "20261214_0930_공지");
            var elements = new[]
            {
                new SendContentElement(ContentElementType.Image, new[] { a, b, Path.Combine(_root, "source", "gone.png") }, ""),
                new SendContentElement(ContentElementType.Text, null, "\n 첫 줄 \n둘째 줄"),
                new SendContentElement(ContentElementType.Image, new[] { a }, "")
            };

            ContentElementStore.Write(job, elements);
            var read = ContentElementStore.Read(job);

            Assert.Equal(new[] { ContentElementType.Image, ContentElementType.Text, ContentElementType.Image }, read.Select(element => element.Type));
            // The missing image is left out, and the second copy of a.png gets a new name instead of
            // overwriting the first.
            Assert.Equal(new[] { "a.png", "b.png" }, read[0].ImagePaths.Select(Path.GetFileName));
            // a.png is stored a second time, so its copy becomes a_2.png.
            Assert.Equal(new[] { "a_2.png" }, read[2].ImagePaths.Select(Path.GetFileName));
            Assert.All(read[0].ImagePaths.Concat(read[2].ImagePaths), path =>
            {
                Assert.Equal(Path.GetFullPath(job), Path.GetDirectoryName(path));
                Assert.Equal(path.Contains("b.png") ? "B" : "A", File.ReadAllText(path));
            });
            // The source file remains, so images are copied, not moved.
            Assert.True(File.Exists(a));
            Assert.Equal("\n 첫 줄 \n둘째 줄", read[1].Text);
            Assert.Empty(read[1].ImagePaths);
            Assert.Equal("이미지 2장 · a.png, b.png", read[0].ToString());
            // The leading empty line is dropped and " 첫 줄 " is trimmed, giving "첫 줄".
            Assert.Equal("텍스트 · 첫 줄", read[1].ToString());
            // The text is stored as written, with each line break escaped as \n in the JSON.
            Assert.Contains("\"text\": \"\\n 첫 줄 \\n둘째 줄\"", File.ReadAllText(Path.Combine(job, "발송요소.json")));

            // LoadSchedules feeds the counts into the list row this way.
            var (imageCount, textCount) = ContentElementStore.Count(read);
            var row = new ScheduleItem(DateTime.Now, job, "공지", "방", "", "없음", imageCount, textCount.ToString(), "예약됨", false, null);
            // The image count is 3: two copied images in the first element plus one in the third,
            // with the missing file not counted.
            Assert.Equal("이미지 3장 · 텍스트 1개", row.ContentSummary);
        }

        [Fact]
        public void WritingTheReadElementsBackMakesNoNewCopies()
        {
            string job = Path.Combine(_root, "job");
            ContentElementStore.Write(job, new[] { new SendContentElement(ContentElementType.Image, new[] { SourceImage("a.png", "A") }, "") });
            var firstRead = ContentElementStore.Read(job);
            var filesBefore = Directory.GetFiles(job).OrderBy(path => path).ToArray();

            // The clones already point into the job folder, so nothing new should be copied.
            ContentElementStore.Write(job, firstRead.Select(element => element.Clone()));

            Assert.Equal(filesBefore, Directory.GetFiles(job).OrderBy(path => path));
            Assert.Equal(firstRead[0].ImagePaths, ContentElementStore.Read(job)[0].ImagePaths);
        }

        [Fact]
        public void ReadOfAFolderWithoutManifestGivesNoElements()
        {
            Assert.Empty(ContentElementStore.Read(Path.Combine(_root, "removed")));
            // The source folder exists but has no manifest.
            Assert.Empty(ContentElementStore.Read(Path.Combine(_root, "source")));
        }

        private string SourceImage(string name, string content)
        {
            string path = Path.Combine(_root, "source", name);
            File.WriteAllText(path, content);
            return path;
        }
    }
}
