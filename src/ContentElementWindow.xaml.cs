using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using ElveLix.Services;

namespace ElveLix
{
    public partial class ContentElementWindow : Window
    {
        private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp"];
        private readonly List<string> _imagePaths = new();
        private ContentElementType? _selectedType;

        public ContentElementWindow(SendContentElement? existing = null)
        {
            InitializeComponent();

            if (existing is null)
                return;

            Title = "요소 수정";
            HeadingText.Text = "요소 내용 수정";
            ConfirmButton.Content = "변경 적용";

            if (existing.Type == ContentElementType.Image)
            {
                SelectType(ContentElementType.Image);
                // The type is selected before the paths are added, so the image panel is already
                // visible when the list is refreshed.
                _imagePaths.AddRange(existing.ImagePaths);
                RefreshImages();
            }
            else
            {
                SelectType(ContentElementType.Text);
                ContentTextBox.Text = existing.Text;
            }

            UpdateConfirmState();
        }

        public SendContentElement? Result { get; private set; }

        private void ImageType_Click(object sender, RoutedEventArgs e) => SelectType(ContentElementType.Image);

        private void TextType_Click(object sender, RoutedEventArgs e) => SelectType(ContentElementType.Text);

        private void SelectType(ContentElementType type)
        {
            _selectedType = type;
            EmptyPanel.Visibility = Visibility.Collapsed;
            ImagePanel.Visibility = type == ContentElementType.Image ? Visibility.Visible : Visibility.Collapsed;
            TextPanel.Visibility = type == ContentElementType.Text ? Visibility.Visible : Visibility.Collapsed;
            ImageTypeButton.Background = type == ContentElementType.Image
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEA, 0xF3, 0xFF))
                : System.Windows.Media.Brushes.White;
            ImageTypeButton.BorderBrush = type == ContentElementType.Image
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x66, 0xD6))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x94, 0xA3, 0xB8));
            TextTypeButton.Background = type == ContentElementType.Text
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEA, 0xF3, 0xFF))
                : System.Windows.Media.Brushes.White;
            TextTypeButton.BorderBrush = type == ContentElementType.Text
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x66, 0xD6))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x94, 0xA3, 0xB8));
            UpdateConfirmState();
        }

        private void BrowseImages_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "이미지 파일|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.webp|모든 파일|*.*",
                Multiselect = true
            };

            if (dialog.ShowDialog(this) != true)
                return;

            // Files are filtered by extension even though the dialog has an "all files" option,
            // and a path already added is skipped regardless of letter case, so choosing C:\A.PNG
            // after c:\a.png adds nothing.
            foreach (var path in dialog.FileNames.Where(IsImage))
            {
                if (!_imagePaths.Contains(path, StringComparer.OrdinalIgnoreCase))
                    _imagePaths.Add(path);
            }

            RefreshImages();
            UpdateConfirmState();
        }

        private void ContentTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateConfirmState();
        }

        private void RemoveImage_Click(object sender, RoutedEventArgs e)
        {
            if (ImageList.SelectedIndex < 0)
                return;

            // The list shows _imagePaths in the same order, so the selected index maps directly to
            // the path to remove.
            _imagePaths.RemoveAt(ImageList.SelectedIndex);
            RefreshImages();
            UpdateConfirmState();
        }

        private void RefreshImages()
        {
            // Clearing ItemsSource first forces the ListBox to rebind, because the list is rebuilt
            // as a fresh snapshot of file names each time.
            ImageList.ItemsSource = null;
            ImageList.ItemsSource = _imagePaths.Select(Path.GetFileName).ToList();
            ImageHelpText.Text = _imagePaths.Count == 0
                ? "이미지를 1장 이상 선택하세요."
                : $"선택한 이미지 {_imagePaths.Count}장";
        }

        private void UpdateConfirmState()
        {
            // TextChanged can fire while InitializeComponent is still building the tree, before
            // ConfirmButton is assigned, so this guard avoids a null reference.
            if (ConfirmButton is null)
                return;

            // Confirm stays disabled until a type is chosen; text that is only whitespace does not
            // count as content.
            ConfirmButton.IsEnabled = _selectedType switch
            {
                ContentElementType.Image => _imagePaths.Count > 0,
                ContentElementType.Text => !string.IsNullOrWhiteSpace(ContentTextBox.Text),
                _ => false
            };
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // An image element carries an empty text and a text element carries null image paths;
            // the live _imagePaths list is handed over as it is.
            Result = _selectedType == ContentElementType.Image
                ? new SendContentElement(ContentElementType.Image, _imagePaths, "")
                : new SendContentElement(ContentElementType.Text, null, ContentTextBox.Text);
            DialogResult = true;
        }

        private static bool IsImage(string path)
        {
            // Path.GetExtension includes the dot, matching the entries in ImageExtensions; a path
            // with no extension returns an empty string and is rejected.
            return ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
        }
    }
}
