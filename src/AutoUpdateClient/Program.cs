/*
 * Runs the FmAutoUpdate form as the application's message loop on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace AutoUpdateClient
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new FmAutoUpdate());
        }
    }
}
