/*
 * Shows a centred, fixed-size notice that the trial has ended, with one button that closes it.
 */
using System.Windows;
using System.Windows.Controls;

namespace TrialGuard
{
    /// <summary>お試し期間終了を知らせるウィンドウ</summary>
    public class TrialExpiredWindow : Window
    {
        public TrialExpiredWindow()
        {
            Title = "お試し期間終了";
            // The window sizes itself to the text and button, and NoResize keeps that size.
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // With both IsDefault and IsCancel set, Enter and Esc both press this button, so
            // either key closes the window through the Click handler.
            var closeButton = new Button
            {
                Content = "閉じる",
                Width = 80,
                HorizontalAlignment = HorizontalAlignment.Right,
                IsDefault = true,
                IsCancel = true
            };
            closeButton.Click += (_, _) => Close();

            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock
            {
                Text = "お試し期間が終了しました。ご利用ありがとうございました。",
                Margin = new Thickness(0, 0, 0, 16)
            });
            panel.Children.Add(closeButton);
            Content = panel;
        }
    }
}
