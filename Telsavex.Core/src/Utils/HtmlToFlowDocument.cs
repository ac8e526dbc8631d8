/*
 * Converts an HTML fragment into a WPF FlowDocument by walking the HtmlAgilityPack node tree.
 * ParseHtml sets the font and line height for the whole document. ParseBlocks then maps block tags
 * to Paragraph, List and BlockUIContainer objects and recurses through tags it does not know.
 * Paragraphs, list items and quotes hand their children to ParseInlines, which produces Run,
 * Hyperlink, LineBreak and image inlines. Images are downloaded synchronously while the document
 * is built, so the calling thread waits on each download.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using HtmlAgilityPack;

namespace Telsavex.Core.Utils
{
    public static class HtmlToFlowDocument
    {
        /// <summary>
        ///     HTML을 FlowDocument로 변환
        /// </summary>
        /// <param name="html">변환할 HTML 문자열</param>
        /// <param name="fontFamily">기본 폰트 패밀리 (null이면 시스템 기본)</param>
        /// <param name="fontSize">기본 폰트 크기 (기본값: 14)</param>
        /// <param name="maxImageWidth">이미지 최대 너비 (기본값: 300)</param>
        /// <returns>변환된 FlowDocument</returns>
        public static FlowDocument ParseHtml(string html, FontFamily fontFamily, double fontSize = 14,
            double maxImageWidth = 300)
        {
            // FlowDocument 초기화
            var doc = new FlowDocument
            {
                FontFamily = fontFamily,
                FontSize = fontSize,
                LineHeight = fontSize * 1.5,
                PagePadding = new Thickness(0)
            };

            // Blank input gives an empty but styled document rather than null.
            if (string.IsNullOrWhiteSpace(html))
                return doc;

            // Decoding runs before parsing, so encoded markup such as &lt;b&gt; becomes a real tag
            // that the parser then treats as one.
            html = HtmlEntity.DeEntitize(html); // &#039; → ', &quot; → " 등
            // HTML 문서 파싱
            var htmlDoc = new HtmlAgilityPack.HtmlDocument();
            htmlDoc.LoadHtml(html);

            // 루트부터 전체 파싱
            ParseBlocks(htmlDoc.DocumentNode, doc.Blocks, maxImageWidth, fontSize);

            return doc;
        }

        /// <summary>
        ///     블록 레벨 요소 파싱 (div 등)
        /// </summary>
        private static void ParseBlocks(HtmlNode node, BlockCollection blocks, double maxImageWidth, double baseFontSize)
        {
            // Each child becomes zero or more blocks. Elements not listed, such as html, body or
            // span, are not dropped but walked recursively, so their block children land in the
            // same collection.
            foreach (var child in node.ChildNodes)
                switch (child.Name.ToLower())
                {
                    case "p":
                    case "div":
                        // A div is treated like a p, so block tags nested inside it, such as
                        // another p or a ul, are flattened into the inline content of this one
                        // paragraph.
                        blocks.Add(ParseParagraph(child, maxImageWidth));
                        break;
                    case "h1":
                    case "h2":
                    case "h3":
                    case "h4":
                    case "h5":
                    case "h6":
                        // The heading text comes from InnerText, so links or formatting inside a
                        // heading become plain text.
                        blocks.Add(ParseHeading(child, baseFontSize));
                        break;
                    case "ul":
                        blocks.Add(ParseList(child, false, maxImageWidth));
                        break;
                    case "ol":
                        blocks.Add(ParseList(child, true, maxImageWidth));
                        break;
                    case "img":
                        // A top-level img becomes its own paragraph. An img inside text stays
                        // inline.
                        AddImageBlock(child, blocks, maxImageWidth);
                        break;
                    case "hr":
                        blocks.Add(CreateHorizontalRule());
                        break;
                    case "blockquote":
                        blocks.Add(ParseBlockQuote(child, maxImageWidth));
                        break;
                    case "pre":
                        blocks.Add(ParsePre(child));
                        break;
                    // Text outside a p or div, directly or inside an inline tag, gets its own paragraph.
                    case "#text":
                        // Whitespace-only text between tags is skipped, so indentation in the HTML
                        // does not create empty paragraphs.
                        if (!string.IsNullOrWhiteSpace(child.InnerText))
                            blocks.Add(new Paragraph(new Run(child.InnerText)) { Margin = new Thickness(0) });
                        break;
                    default:
                        ParseBlocks(child, blocks, maxImageWidth, baseFontSize);
                        break;
                }
        }


        /// <summary>
        ///     단락 파싱 (p 태그)
        /// </summary>
        private static Paragraph ParseParagraph(HtmlNode node, double maxImageWidth)
        {
            var paragraph = new Paragraph
            {
                Margin = new Thickness(0)
            };

            // Only direct children are mapped here. Any other element, such as b, a or span, goes
            // through ParseInlines with that element as the node, so its own name decides the
            // styling.
            foreach (var child in node.ChildNodes)
                if (child.Name == "#text")
                {
                    paragraph.Inlines.Add(new Run(child.InnerText));
                }
                else if (child.Name == "br")
                {
                    paragraph.Inlines.Add(new LineBreak());
                }
                else if (child.Name == "img")
                {
                    paragraph.Inlines.Add(CreateInlineImage(child, maxImageWidth));
                }
                else
                {
                    ParseInlines(child, paragraph.Inlines, maxImageWidth);
                }

            return paragraph;
        }


        /// <summary>
        ///     인라인 요소 파싱 (font, strong, em 등)
        /// </summary>
        private static void ParseInlines(HtmlNode node, InlineCollection inlines, double maxImageWidth)
        {
            foreach (var child in node.ChildNodes)
                if (child.Name == "#text")
                {
                    var run = new Run(child.InnerText);

                    // 부모 태그의 스타일 상속
                    switch (node.Name)
                    {
                        case "b":
                        case "strong":
                            run.FontWeight = FontWeights.Bold;
                            break;
                        case "i":
                        case "em":
                            run.FontStyle = FontStyles.Italic;
                            break;
                    }


                    inlines.Add(run);
                }
                else if (child.Name == "a")
                {
                    // The link text is flattened from InnerText. A missing or relative href fails
                    // the absolute parse (so does the "#" fallback), which leaves NavigateUri
                    // null.
                    var link = new Hyperlink(new Run(child.InnerText))
                    {
                        NavigateUri = Uri.TryCreate(child.GetAttributeValue("href", "#"), UriKind.Absolute, out var uri)
                            ? uri
                            : null
                    };
                    link.RequestNavigate += (_, e) =>
                    {
                        // Hands the absolute URI to the shell, which opens it with the default
                        // program for its scheme.
                        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                    };
                    inlines.Add(link);
                }
                else if (child.Name == "img")
                {
                    inlines.Add(CreateInlineImage(child, maxImageWidth));
                }
                else if (child.Name == "br")
                {
                    inlines.Add(new LineBreak());
                }
                else
                {
                    ParseInlines(child, inlines, maxImageWidth);
                }
        }

        /// <summary>
        ///     제목 파싱 (H1~H6)
        /// </summary>
        private static Paragraph ParseHeading(HtmlNode node, double baseSize)
        {
            // ParseBlocks routes only h1 to h6 here, so the text after the first character is
            // always a single digit.
            var level = int.Parse(node.Name.Substring(1)); // h1 → 1, h2 → 2
            // The size scales linearly: level 1 is 2.0 times the base and level 6 is 1.0 times.
            // With a base of 14, h1 gives 28 and h3 gives 22.4.
            var fontSize = baseSize * (2.2 - level * 0.2);

            var heading = new Paragraph(new Run(node.InnerText))
            {
                FontSize = fontSize,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 8, 0, 4)
            };

            return heading;
        }

        /// <summary>
        ///     인용문 파싱 (blockquote)
        /// </summary>
        private static Block ParseBlockQuote(HtmlNode node, double maxImageWidth)
        {
            // The whole quote becomes one paragraph, so p elements nested in it merge into one
            // block, indented by 12 and shown in gray.
            var paragraph = ParseParagraph(node, maxImageWidth);
            paragraph.Margin = new Thickness(12, 6, 0, 6);
            paragraph.Foreground = Brushes.Gray;
            return paragraph;
        }

        /// <summary>
        ///     Pre 파싱(<pre>)
        /// </summary>
        private static Block ParsePre(HtmlNode node)
        {
            // Nested tags inside the pre element are reduced to their text.
            var p = new Paragraph(new Run(node.InnerText))
            {
                FontFamily = new FontFamily("Consolas"),
                Background = Brushes.LightGray,
                Margin = new Thickness(0, 6, 0, 6)
            };


            return p;
        }


        /// <summary>
        ///     수평선 <hr>
        /// </summary>
        private static Block CreateHorizontalRule()
        {
            return new BlockUIContainer(new Border
            {
                Height = 1,
                Background = Brushes.LightGray,
                Margin = new Thickness(0, 8, 0, 8)
            });
        }


        /// <summary>
        ///     리스트 파싱 (ul, ol)
        /// </summary>
        private static List ParseList(HtmlNode node, bool ordered, double maxImageWidth)
        {
            var list = new List
            {
                MarkerStyle = TextMarkerStyle.None, // 이미 HTML에서 번호/점 표시됨
                Margin = new Thickness(0),
                Padding = new Thickness(0)
            };

            // Only direct li children are taken. Text or other tags placed straight inside the
            // list are ignored, and a list with no li gives an empty List.
            var items = node.SelectNodes("./li");
            if (items == null)
                return list;

            foreach (var item in items)
            {
                var listItem = new ListItem
                {
                    Margin = new Thickness(0),
                    Padding = new Thickness(0)
                };

                // 문단 단위 컨테이너
                var paragraph = new Paragraph
                {
                    Margin = new Thickness(0),
                    Padding = new Thickness(0)
                };

                // li 내부 inline (span, text 등)
                foreach (var child in item.ChildNodes)
                    if (child.Name == "#text")
                    {
                        paragraph.Inlines.Add(new Run(child.InnerText));
                    }
                    else if (child.Name == "br")
                    {
                        paragraph.Inlines.Add(new LineBreak());
                    }
                    else if (child.Name == "img")
                    {
                        paragraph.Inlines.Add(CreateInlineImage(child, maxImageWidth));
                    }
                    else
                    {
                        ParseInlines(child, paragraph.Inlines, maxImageWidth);
                    }

                listItem.Blocks.Add(paragraph);
                list.ListItems.Add(listItem);
            }

            return list;
        }

        /// <summary>
        ///     이미지 블록 추가 (block img)
        /// </summary>
        private static void AddImageBlock(HtmlNode node, BlockCollection blocks, double maxImageWidth)
        {
            blocks.Add(new Paragraph(CreateInlineImage(node, maxImageWidth)));
        }

        /// <summary>
        ///     URL에서 이미지 생성 후 InlineUIContainer 반환
        /// </summary>
        private static InlineUIContainer CreateInlineImage(HtmlNode node, double maxImageWidth)
        {
            var src = node.GetAttributeValue("src", null);
            // A missing src gives an empty container, so callers can always add the result.
            if (string.IsNullOrWhiteSpace(src))
                return new InlineUIContainer();

            try
            {
                using (var client = new HttpClient())
                {
                    // Result blocks until the download finishes. src must be an absolute URL that
                    // HttpClient can fetch; relative or other URLs throw and land in the catch.
                    var bytes = client.GetByteArrayAsync(src).Result;
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad decodes the whole image during EndInit, so the stream is no longer
                    // read afterwards. Freeze makes the bitmap read-only and usable from other
                    // threads.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = new MemoryStream(bytes);
                    bmp.EndInit();
                    bmp.Freeze();

                    var originalWidth = bmp.PixelWidth;
                    var originalHeight = bmp.PixelHeight;

                    // 리사이징: 고정 폭(maxImageWidth) 적용 시 비율 유지
                    if (originalWidth > maxImageWidth)
                    {
                        var image = new Image
                        {
                            Source = bmp,
                            Stretch = Stretch.Uniform,
                            MaxWidth = maxImageWidth
                        };
                        return new InlineUIContainer(image);
                    }
                    else
                    {
                        var image = new Image
                        {
                            Source = bmp,
                            Width = originalWidth,
                            Height = originalHeight,
                            Stretch = Stretch.None,
                            Margin = new Thickness(0, 8, 0, 8)
                        };
                        return new InlineUIContainer(image);
                    }
                }
            }
            catch
            {
                // Any failure, whether a network error, a bad URL or bytes that cannot be decoded,
                // shows placeholder text in place of the image instead of stopping the conversion.
                return new InlineUIContainer(new TextBlock { Text = "[이미지 로드 실패]" });
            }
        }
    }
}
