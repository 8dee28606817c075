// Stand-in for the real ZalreFen.exe (Zensadex Перекуп), which is not in this repository.
// The setup embeds it as resource "ZalreFen.exe" and installs it; it only opens one window.
using System;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.Run(new Form { Text = "Zensadex Перекуп", Width = 640, Height = 400 });
    }
}
