/*
 * Runs the setup progress form until it closes, then returns its static ExitCode as the process
 * exit code.
 */
using System;
using System.Windows.Forms;

static class Program {
    [STAThread]
    private static int Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupProgressForm());
        return SetupProgressForm.ExitCode;
    }
}
