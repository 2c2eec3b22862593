/*
 * Shows a string as a horizontal row of one-character cells. When rolling is requested and the
 * length is unchanged, each changed character slides in from above while the old one slides down
 * and fades out. Each cell is a clipped Grid holding TextBlocks built by the supplied factory. The
 * automation name is updated on every change, so readers get the whole string rather than single
 * letters.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

using System.Windows.Media;
using System.Windows.Media.Animation;

namespace App.Verification
{
    internal sealed class AnimatedText : StackPanel
    {
        private readonly Func<TextBlock> factory;
        private string currentText = "";

        public AnimatedText(Func<TextBlock> factory)
        {
            this.factory = factory;
            Orientation = Orientation.Horizontal;
        }

        public void SetText(string text, bool rolling)
        {
            // Identical text returns early, so running animations are not restarted and the cells
            // stay as they are.
            if (text == currentText) return;
            var old = currentText;
            currentText = text;
            AutomationProperties.SetName(this, text);
            // Rolling needs old and new cells to line up index for index. A length change, or
            // rolling turned off, rebuilds every cell with no animation.
            if (!rolling || old.Length != text.Length)
            {
                Children.Clear();
                foreach (var ch in text)
                {
                    // Clipping hides the part of each sliding character that moves outside its
                    // cell.
                    var cell = new Grid { ClipToBounds = true };
                    cell.Children.Add(MakeBlock(ch));
                    Children.Add(cell);
                }
                return;
            }
            for (var i = 0; i < text.Length; i++)
            {
                if (old[i] == text[i]) continue;
                if (Children[i] is not Grid cell) continue;
                // The slide distance is 30% of the cell height, with 40 used before layout has
                // measured the cell, so an unmeasured cell gives a 12-unit slide.
                var height = (cell.ActualHeight > 0 ? cell.ActualHeight : 40) * 0.3;
                // The last child is the newest character, so a change during a running slide fades
                // out the latest one.
                var oldChar = cell.Children.Count > 0 ? cell.Children[cell.Children.Count - 1] as TextBlock : null;
                var newChar = MakeBlock(text[i]);
                cell.Children.Add(newChar);
                Animate(newChar, -height, 0, 0, 1, null);
                // The old block is removed only when its fade completes, so for 300 ms a cell
                // holds both characters.
                if (oldChar is not null) Animate(oldChar, 0, height, 1, 0, () => cell.Children.Remove(oldChar));
            }
        }

        private TextBlock MakeBlock(char c)
        {
            var t = factory();
            t.Text = c.ToString();
            t.HorizontalAlignment = HorizontalAlignment.Center;
            TextOptions.SetTextHintingMode(t, TextHintingMode.Animated);
            return t;
        }
        private static void Animate(TextBlock target, double fromY, double toY, double fromOpacity, double toOpacity, Action? done)
        {
            var duration = TimeSpan.FromMilliseconds(300);
            // Position and opacity share one 300 ms exponential ease-out, so the slide and the
            // fade finish together.
            var ease = new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 6 };
            var translate = new TranslateTransform(0, fromY);
            target.RenderTransform = translate;
            translate.BeginAnimationWithFrameRate(TranslateTransform.YProperty, new DoubleAnimation(fromY, toY, duration) { EasingFunction = ease });
            var fade = new DoubleAnimation(fromOpacity, toOpacity, duration) { EasingFunction = ease };
            if (done is not null) fade.Completed += (_, _) => done()
            ;
            target.BeginAnimationWithFrameRate(OpacityProperty, fade);
        }
    }
}
