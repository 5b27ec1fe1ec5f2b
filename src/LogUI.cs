using System;
using System.Windows;

namespace TordaVan.Patch.Client
{
    /// <summary>
    /// The status log, opened by View Logs. Log is called from worker threads, so both writers
    /// go through the window's Dispatcher.
    /// </summary>
    public partial class LogUI : Window
    {
        public UI Interface { get; }

        public LogUI(UI ui)
        {
            Interface = ui;

            InitializeComponent();
        }

        public void Replace(string text)
        {
            Dispatcher.InvokeAsync(() =>
            {
                LogText.Text = text;
                LogText.ScrollToEnd();
            });
        }

        public void Log(string line)
        {
            Dispatcher.InvokeAsync(() =>
            {
                LogText.AppendText(line + Environment.NewLine);
                LogText.ScrollToEnd();
            });
        }
    }
}
