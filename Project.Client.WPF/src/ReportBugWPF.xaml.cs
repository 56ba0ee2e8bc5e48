using System.Windows;
using CyroRix.Net;

namespace Project.Client.WPF
{
    /// <summary>
    /// Asks what the user was attempting, expecting and what actually happened, and sends it as a
    /// manual bug report
    /// </summary>
    public partial class ReportBugWPF : Window
    {
        private Connection_PHP.WWWOutputHandler _output;

        private ReportBugWPF()
        {
            InitializeComponent();
        }

        public static void ShowDialog(Connection_PHP.WWWOutputHandler output)
        {
            new ReportBugWPF { _output = output }.ShowDialog();
        }

        private void Send_Click(object sender, RoutedEventArgs e)
        {
            _output("Sending bug report");
            BugReport.SendManualBugReport(AttemptingBox.Text, ExpectingBox.Text, ActuallyBox.Text,
                success => _output(success ? "Bug report sent, thank you" : "Bug report could not be sent"),
                _output);
            DialogResult = true;
        }
    }
}
