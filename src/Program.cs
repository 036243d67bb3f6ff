using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Garretor.Avision;

[assembly: InternalsVisibleTo("Tests")]

namespace ZenviNo
{
    internal static class Program
    {
        /// <summary>
        /// 启动: each image file on the command line becomes a job.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new UI_Tool(args));
        }
    }
}
