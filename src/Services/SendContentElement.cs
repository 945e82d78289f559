using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ElveLix.Services
{
    public enum ContentElementType
    {
        Image,
        Text
    }

    // 발송 요소 하나: 이미지 여러 장 또는 텍스트 한 덩어리.
    public sealed class SendContentElement
    {
        public SendContentElement(ContentElementType type, IReadOnlyList<string>? imagePaths, string text)
        {
            Type = type;
            // The paths are copied, so a list the caller keeps changing does not change the element.
            ImagePaths = imagePaths?.ToArray() ?? Array.Empty<string>();
            Text = text;
        }

        public ContentElementType Type { get; }
        public IReadOnlyList<string> ImagePaths { get; }
        public string Text { get; }

        public SendContentElement Clone() => new(Type, ImagePaths, Text);

        /// <summary>
        /// Shown by the element lists through {Binding}: "이미지 2장 · a.png, b.png" or
        /// "텍스트 · " with the first non-blank line.
        /// </summary>
        public override string ToString() => Type == ContentElementType.Image
            ? $"이미지 {ImagePaths.Count}장 · {string.Join(", ", ImagePaths.Select(Path.GetFileName))}"
            : $"텍스트 · {Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault()}";
    }
}
