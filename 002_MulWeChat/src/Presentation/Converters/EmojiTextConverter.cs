/*
 * Turns text with emoji codes ([emoji1] ... [emoji109]) into a TextBlock of text runs and emoji
 * images. Each image is loaded from Resources/emface/{index}.png, so a reader can take the index
 * back from the image's file name; a code whose image is missing stays as text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using MulWeChat.Infrastructure.Utils;

namespace MulWeChat.Presentation.Converters
{
    /// <summary>
    /// 表情文本转换器
    /// </summary>
    public class EmojiTextConverter : IValueConverter
    {
        private const int EmojiCount = 109;
        private const double EmojiSize = 20;

        /// <summary>
        /// 表情代码到图片索引的映射（UnifiedDialog 通过反射读取）
        /// </summary>
        private static readonly Dictionary<string, int> EmojiCodeToIndexMap =
            Enumerable.Range(1, EmojiCount).ToDictionary(i => $"[emoji{i}]", i => i);

        private static readonly Regex EmojiCodePattern = new Regex(@"\[emoji\d+\]", RegexOptions.Compiled);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value as string ?? string.Empty;
            var textBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };
            int position = 0;
            foreach (Match match in EmojiCodePattern.Matches(text))
            {
                var image = EmojiCodeToIndexMap.TryGetValue(match.Value, out int index) ? CreateEmojiImage(index) : null;
                if (image == null)
                {
                    continue;
                }
                if (match.Index > position)
                {
                    textBlock.Inlines.Add(new Run(text.Substring(position, match.Index - position)));
                }
                textBlock.Inlines.Add(new InlineUIContainer(image) { BaselineAlignment = BaselineAlignment.Center });
                position = match.Index + match.Length;
            }
            if (position < text.Length)
            {
                textBlock.Inlines.Add(new Run(text.Substring(position)));
            }
            return textBlock;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private static Image? CreateEmojiImage(int index)
        {
            var path = Path.Combine(AppDataPathManager.ResourcesDirectory, "emface", $"{index}.png");
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(path);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                return new Image { Source = bitmap, Width = EmojiSize, Height = EmojiSize, VerticalAlignment = VerticalAlignment.Center };
            }
            catch
            {
                return null;
            }
        }
    }
}
