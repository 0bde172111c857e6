// Stand-in for MaterialDesignThemes.Wpf.DialogHost (MaterialDesignInXaml toolkit), not the real library: written
// from how Contours calls it (DialogService: `await DialogHost.Show(view, "RootDialog", opened)`, falling back to
// running without the overlay on InvalidOperationException). A DialogHost is a ContentControl that, while a
// dialog is open, lays a dimmed overlay over its content with the dialog in a plain box in the middle.
// Show looks the host up by Identifier among the loaded hosts, throws InvalidOperationException when there is no
// such host (or it already shows a dialog), calls the opened handler, and returns a Task that ends when the
// session is closed.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public class DialogHost : ContentControl
    {
        public static readonly DependencyProperty IdentifierProperty = DependencyProperty.Register(
            "Identifier", typeof(object), typeof(DialogHost), new PropertyMetadata(null));

        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
            "IsOpen", typeof(bool), typeof(DialogHost), new PropertyMetadata(false, OnIsOpenChanged));

        public static readonly DependencyProperty DialogContentProperty = DependencyProperty.Register(
            "DialogContent", typeof(object), typeof(DialogHost), new PropertyMetadata(null));

        private static readonly object HostsGate = new object();
        private static readonly List<DialogHost> LoadedHosts = new List<DialogHost>();

        private DialogSession session;

        public DialogHost()
        {
            Template = MakeTemplate();
            Loaded += (s, e) =>
            {
                lock (HostsGate)
                {
                    if (!LoadedHosts.Contains(this))
                    {
                        LoadedHosts.Add(this);
                    }
                }
            };
            Unloaded += (s, e) =>
            {
                lock (HostsGate)
                {
                    LoadedHosts.Remove(this);
                }
            };
        }

        /// <summary>The name Show finds this host by.</summary>
        public object Identifier
        {
            get { return GetValue(IdentifierProperty); }
            set { SetValue(IdentifierProperty, value); }
        }

        /// <summary>True while a dialog shows. Setting it false closes the open session.</summary>
        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }

        /// <summary>What the open dialog shows.</summary>
        public object DialogContent
        {
            get { return GetValue(DialogContentProperty); }
            set { SetValue(DialogContentProperty, value); }
        }

        public static Task<object> Show(object content, object dialogIdentifier, DialogOpenedEventHandler openedEventHandler)
        {
            if (content == null)
            {
                throw new ArgumentNullException(nameof(content));
            }

            DialogHost host = Find(dialogIdentifier);
            if (host.CheckAccess())
            {
                return host.Open(content, openedEventHandler);
            }
            return host.Dispatcher.Invoke(() => host.Open(content, openedEventHandler));
        }

        internal void Close(DialogSession closing, object result)
        {
            if (!CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => Close(closing, result)));
                return;
            }

            // Closing a session that has already ended, or a session this host no longer holds,
            // does nothing here; in MaterialDesignThemes, closing a session that has already ended
            // throws InvalidOperationException.
            if (closing == null || !ReferenceEquals(closing, session))
            {
                return;
            }

            session = null;
            SetCurrentValue(IsOpenProperty, false);
            SetCurrentValue(DialogContentProperty, null);
            closing.End(result);
        }

        private static DialogHost Find(object dialogIdentifier)
        {
            List<DialogHost> hosts;
            lock (HostsGate)
            {
                hosts = new List<DialogHost>(LoadedHosts);
            }

            var matches = new List<DialogHost>();
            foreach (DialogHost host in hosts)
            {
                object identifier = host.CheckAccess() ? host.Identifier : host.Dispatcher.Invoke(() => host.Identifier);
                if (dialogIdentifier == null || Equals(identifier, dialogIdentifier))
                {
                    matches.Add(host);
                }
            }

            if (matches.Count == 0)
            {
                throw new InvalidOperationException("No loaded DialogHost has the identifier '" + dialogIdentifier + "'.");
            }
            if (matches.Count > 1)
            {
                throw new InvalidOperationException("More than one loaded DialogHost has the identifier '" + dialogIdentifier + "'.");
            }
            return matches[0];
        }

        private Task<object> Open(object content, DialogOpenedEventHandler openedEventHandler)
        {
            if (session != null)
            {
                throw new InvalidOperationException("The DialogHost already shows a dialog.");
            }

            var opened = new DialogSession(this, content);
            session = opened;
            SetCurrentValue(DialogContentProperty, content);
            SetCurrentValue(IsOpenProperty, true);

            // Only the handler passed to Show runs when the dialog opens; the toolkit also raises
            // the host's own DialogOpened event and DialogOpenedCallback, which this stub does not
            // have.
            if (openedEventHandler != null)
            {
                openedEventHandler(this, new DialogOpenedEventArgs(opened));
            }
            return opened.Ended;
        }

        private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var host = (DialogHost)d;
            if (!(bool)e.NewValue && host.session != null)
            {
                host.Close(host.session, null);
            }
        }

        // The host's content, and over it, while open, a dimmed layer with the dialog in a plain box.
        private static ControlTemplate MakeTemplate()
        {
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentProperty));
            content.SetValue(ContentPresenter.ContentTemplateProperty, new TemplateBindingExtension(ContentTemplateProperty));

            var dialog = new FrameworkElementFactory(typeof(ContentPresenter));
            dialog.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(DialogContentProperty));

            var themed = new FrameworkElementFactory(typeof(Border));
            themed.SetResourceReference(Border.BackgroundProperty, CustomColorTheme.BackgroundKey);
            themed.SetValue(Border.PaddingProperty, new Thickness(16));
            themed.AppendChild(dialog);

            var box = new FrameworkElementFactory(typeof(Border));
            box.SetResourceReference(Border.BackgroundProperty, SystemColors.WindowBrushKey);
            box.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            box.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            box.AppendChild(themed);

            var dim = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0));
            dim.Freeze();
            var overlay = new FrameworkElementFactory(typeof(Border));
            overlay.SetValue(Border.BackgroundProperty, dim);
            overlay.SetBinding(VisibilityProperty, new Binding("IsOpen")
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Converter = new BooleanToVisibilityConverter()
            });
            overlay.AppendChild(box);

            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(content);
            grid.AppendChild(overlay);

            var template = new ControlTemplate(typeof(DialogHost));
            template.VisualTree = grid;
            return template;
        }
    }
}
