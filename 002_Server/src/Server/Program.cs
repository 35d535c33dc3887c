/*
 * Runs the server's main form on the STA main thread until it closes.
 */
using System;
using System.Windows.Forms;

namespace Cybelio.Messaging.Server
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run( new ServerMainForm() );
        }
    }
}
