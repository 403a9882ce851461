/*
 * Shows a status line and two progress bars while a DotNetZip archive is saved. ZipProcess hooks
 * the archive's SaveProgress event and passes each event to a ZipProgress object. When it returns
 * true, the new values are posted to SetProgress on the UI thread. It returns an unstarted Task
 * that writes the archive, so the caller must start it. Closing the window only hides it unless
 * ForceEnd was called first.
 */
using Ionic.Zip;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using USB_Encrypt_App.Classes;

namespace USB_Encrypt_App
{
    /// <summary>
    /// Interaction logic for ProgressWindow.xaml
    /// </summary>
    public partial class ProgressWindow : Window
    {
        /// <summary>
        /// Stays false until ForceEnd, so Window_Closing cancels every ordinary close attempt.
        /// </summary>
        bool allow_close = false;
        public ProgressWindow()
        {
            InitializeComponent();
        }
        public delegate void UpdateProgress(int percentage, int percentage_total, string progress);
        public void SetProgress(int percentage, int percentage_total, string progress)
        {
            this.ProgressStringElement.Text = progress;
            this.ProgressBarElement.Value = percentage;
            this.ProgressBarTotalElement.Value = percentage_total;
        }

        public Task ZipProcess(ZipFile dzip, string newPath, SelfExtractorSaveOptions options, ZipProgress prog)
        {
            int percentage = 0;
            string progressText = "";
            int percentageTotal = 0;
            dzip.SaveProgress += delegate (object o, SaveProgressEventArgs args)
            {
                try
                {
                    if (prog.Update(args) && this.IsInitialized)
                    {
                        percentage = prog.Percentage;
                        percentageTotal = prog.PercentageTotal;
                        progressText = prog.GetProgressString();
                        UpdateProgress updateProgress = new UpdateProgress(this.SetProgress);
                        // The handler runs on the thread doing the save, so control updates go
                        // through the dispatcher with Send priority.
                        Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, new Action(() => updateProgress(percentage, percentageTotal, progressText)));
                    }
                }
                catch (Exception e)
                {
                    // Exceptions are logged and kept inside the handler so they do not propagate
                    // into the save.
                    App.WriteLog(e);
                    Console.WriteLine(e);
                }
            };
            // The Task is created but not started.
            return new Task(new Action(() =>
            {
                // Any other FileType produces a self-extracting archive using the given options.
                if (App.appSettings.FileType == ".zip")
                {
                    dzip.Save(newPath);
                }
                else
                {
                    dzip.SaveSelfExtractor(newPath, options);
                }
            }));
        }

        public void ForceEnd()
        {
            allow_close = true;
            this.Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Hiding first means a cancelled close still removes the window from view.
            this.Hide();
            if (!allow_close)
            {
                e.Cancel = true;
            }
        }
    }
}
