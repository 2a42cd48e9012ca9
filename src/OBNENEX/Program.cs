/*
 * Applies the WinForms visual settings, then runs MainForm until it closes.
 */
using System;
using System.Windows.Forms;

namespace OBNENEX;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
