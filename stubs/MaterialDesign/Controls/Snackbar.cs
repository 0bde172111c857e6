// Stand-in for MaterialDesignThemes.Wpf.Snackbar (MaterialDesignInXaml toolkit), not the real library: written
// from how Contours uses it (ApplicationWindow.xaml places one; the window sets its MessageQueue). It shows the
// queue's messages one after another as plain text on a dark strip, each for the queue's display time (a click
// moves on to the next), and collapses when none is left.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf
{
    public class Snackbar : ContentControl
    {
        public static readonly DependencyProperty MessageQueueProperty = DependencyProperty.Register(
            "MessageQueue", typeof(SnackbarMessageQueue), typeof(Snackbar),
            new PropertyMetadata(null, OnMessageQueueChanged));

        private readonly TextBlock messageText;
        private readonly DispatcherTimer timer;

        public Snackbar()
        {
            messageText = new TextBlock
            {
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            Content = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x32, 0x32, 0x32)),
                Padding = new Thickness(16, 10, 16, 10),
                MinHeight = 40,
                Child = messageText
            };
            Visibility = Visibility.Collapsed;

            timer = new DispatcherTimer();
            timer.Tick += Timer_Tick;
        }

        public SnackbarMessageQueue MessageQueue
        {
            get { return (SnackbarMessageQueue)GetValue(MessageQueueProperty); }
            set { SetValue(MessageQueueProperty, value); }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (timer.IsEnabled)
            {
                timer.Stop();
                ShowNext();
            }
        }

        private static void OnMessageQueueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var snackbar = (Snackbar)d;
            var old = e.OldValue as SnackbarMessageQueue;
            if (old != null)
            {
                old.Enqueued -= snackbar.Queue_Enqueued;
            }

            var queue = e.NewValue as SnackbarMessageQueue;
            if (queue != null)
            {
                queue.Enqueued += snackbar.Queue_Enqueued;
            }

            snackbar.timer.Stop();
            snackbar.ShowNext();
        }

        private void Queue_Enqueued(object sender, EventArgs e)
        {
            // The queue may be filled from any thread.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!timer.IsEnabled && ReferenceEquals(sender, MessageQueue))
                {
                    ShowNext();
                }
            }));
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            timer.Stop();
            ShowNext();
        }

        private void ShowNext()
        {
            SnackbarMessageQueue queue = MessageQueue;
            object message;
            if (queue == null || !queue.TryTake(out message))
            {
                messageText.Text = string.Empty;
                Visibility = Visibility.Collapsed;
                return;
            }

            // This stub shows the message as plain text from Convert.ToString, with no action
            // button, unlike MaterialDesignInXaml's Snackbar, which lays out a SnackbarMessage
            // with optional action content.
            messageText.Text = Convert.ToString(message);
            Visibility = Visibility.Visible;
            timer.Interval = queue.MessageDuration > TimeSpan.Zero ? queue.MessageDuration : TimeSpan.FromSeconds(3);
            timer.Start();
        }
    }
}
