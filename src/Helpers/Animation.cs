/*
 * Drives two WPF effects through TranslateTransform animations: a four-dot loading indicator where
 * each ellipse bobs up and down in a staggered loop, and a horizontal slide that swaps one
 * StackPanel for another inside a Grid. Both methods assign or reuse the element's
 * RenderTransform, so any other transform set on those elements is replaced.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace torvodex.Helpers
{
    public class Animation
    { 

        public void StartLoadingAnimation(Ellipse circle1, Ellipse circle2, Ellipse circle3, Ellipse circle4)
        {
            AnimateCircle(circle1, 0);
            // Delays of 0, 325, 650 and 925 ms offset each dot's start; BeginTime applies once, so
            // afterwards the dots keep these phase gaps while each repeats its 1.6 s up-and-back
            // cycle.
            AnimateCircle(circle2, 325);
            AnimateCircle(circle3, 650);
            AnimateCircle(circle4, 925);
        }

        private static void AnimateCircle(Ellipse circle, int delay)
        {
            var transform = new TranslateTransform();
            circle.RenderTransform = transform;

            var animation = new DoubleAnimation
            {
                From = 0,
                To = -45, 
                Duration = TimeSpan.FromSeconds(0.8),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromMilliseconds(delay)
            };

            transform.BeginAnimation(TranslateTransform.YProperty, animation);
        }

        public void StepAnimation(StackPanel From, StackPanel To, Grid Container, bool isForward = true)
        {
            double containerWidth = Container.ActualWidth;
            double centerX = 0;

            // Forward sends From out to the left and brings To in from the right; with an 800-wide
            // Container, forward animates From 0 to -800 and To 800 to 0, and backward mirrors it.
            // ActualWidth is 0 before layout, which leaves no visible slide.
            double exitX = isForward ? -containerWidth:  containerWidth;
            double entryX = isForward ? containerWidth : -containerWidth;

            To.Visibility = Visibility.Visible;
            var toTransform = new TranslateTransform { X = entryX };
            To.RenderTransform = toTransform;

            var exitAnim = new DoubleAnimation(centerX, exitX, TimeSpan.FromSeconds(0.3))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            // From is collapsed only after it has left the view, so both panels are visible during
            // the 0.3 s overlap.
            exitAnim.Completed += (s, e) => From.Visibility = Visibility.Collapsed;

            var fromTransform = From.RenderTransform as TranslateTransform;
            if (fromTransform != null)
            {
                fromTransform.X = centerX;
                fromTransform.BeginAnimation(TranslateTransform.XProperty, exitAnim);
            }
            else
            {
                fromTransform = new TranslateTransform();
                From.RenderTransform = fromTransform;
                fromTransform.X = centerX;
                fromTransform.BeginAnimation(TranslateTransform.XProperty, exitAnim);
            }

            var entryAnim = new DoubleAnimation(entryX, 0, TimeSpan.FromSeconds(0.3))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };

            toTransform.BeginAnimation(TranslateTransform.XProperty, entryAnim);
        }

    }
}
