using System;
using System.Windows.Forms;

namespace DocPropSetup
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            // The optional argument is the install folder that the options page shows.
            Application.Run(new SetupForm(args.Length > 0 ? args[0] : null));
        }
    }
}
