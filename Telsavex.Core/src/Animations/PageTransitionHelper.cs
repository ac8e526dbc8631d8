/*
 * Slides a page into the host by placing it one host-width off to one side and animating its X
 * offset back to zero, returning a task that finishes when the slide ends.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Telsavex.Core.Animations
{
    /// <summary>
    /// 페이지 전환 슬라이드 애니메이션
    /// </summary>
    public static class PageTransitionHelper
    {
        /// <summary>
        /// 새 페이지를 옆에서 밀어 넣음; isBackward 면 왼쪽에서, 아니면 오른쪽에서 들어옴
        /// </summary>
        public static Task SlideTransitionAsync(ContentControl host, UserControl page, bool isBackward, double durationMs = 250)
        {
            var completion = new TaskCompletionSource<bool>();
            // A host that has not been laid out yet reports an ActualWidth of 0, so 400 is used
            // instead; with 0 the page would start in place and no slide would show.
            var width = host.ActualWidth > 0 ? host.ActualWidth : 400;
            var transform = new TranslateTransform(isBackward ? -width : width, 0);

            page.RenderTransform = transform;
            host.Content = page;

            // No From value is given, so the animation runs from the transform's current X, which
            // is the offset set above, to 0.
            var animation = new DoubleAnimation(0, TimeSpan.FromMilliseconds(durationMs))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            animation.Completed += (_, _) => completion.TrySetResult(true);
            transform.BeginAnimation(TranslateTransform.XProperty, animation);

            return completion.Task;
        }
    }
}
