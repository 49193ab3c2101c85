using System;
using System.Windows.Forms;
using TunnelDemo;

namespace Demo
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // Load takes the centre and floor from the form's size, and under Mono it runs
            // before a window manager maximises the form, so the screen's bounds are given here.
            Application.Run(new DemoForm { Bounds = Screen.PrimaryScreen.Bounds });
        }
    }
}
