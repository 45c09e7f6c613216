/*
 * Loads the sample model and sets up the renderer and camera on a new window. If that succeeds, it
 * shows the window and renders and pumps messages about every 15 ms until the window is closed. It
 * then stops the camera before the renderer is disposed.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using NyARToolkitCSUtils.Capture;

namespace PMDMikuDirect3d
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Form1 frm = new Form1();
            using (SimpleLiteD3d sample = new SimpleLiteD3d())
            {
                sample.Pmd_LoadPmdModel("sample.pmd");
                if (!sample.InitializeApplication(frm, new CaptureDevice()))
                {
                    // The using block still disposes the renderer on this early return.
                    return;
                }
                frm.Show();
                sample.StartCap();
                // ウィンドウがある間、描画を続ける
                while (frm.Created)
                {
                    sample.MainLoop();
                    Thread.Sleep(15);
                    Application.DoEvents();
                }
                sample.StopCap();
            }
        }
    }
}
